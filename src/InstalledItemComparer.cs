using System;
using System.Collections.Generic;
using DiagnosticTool;

namespace Checker
{
    /// <summary>
    /// Two entries are equal when their paths match as Configuration.IsPathEqual compares them and
    /// their types are equal.
    /// </summary>
    public class InstalledItemComparer : IEqualityComparer<InstalledItem>
    {
        public bool Equals(InstalledItem x, InstalledItem y)
        {
            return Configuration.IsPathEqual(x.Path, y.Path) && x.Type == y.Type;
        }

        public int GetHashCode(InstalledItem item)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(item.Path.TrimEnd('\\')) ^ item.Type.GetHashCode();
        }
    }
}
