using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiagnosticTool
{
    /// <summary>
    /// Compares the expected-file list with the disk and reports each entry that is missing, empty
    /// or changed.
    /// </summary>
    public class Checker
    {
        private readonly Logger _logger;

        public Checker(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Ignore entries are skipped. An entry under a folder that already failed fails with it,
        /// but only the folder is reported.
        /// </summary>
        public void CheckInstalledFiles(InstalledItem[] items)
        {
            _logger.AddSection("Installed Files");
            var checkedItems = items.Where(item => item.Action != EntryAction.Ignore).ToArray();
            var failedItems = new HashSet<InstalledItem>();
            foreach (var item in checkedItems)
            {
                var failure = GetFailure(item);
                if (failure == null) continue;
                failedItems.Add(item);
                if (item.Parent == null || !failedItems.Contains(item.Parent))
                {
                    _logger.AddError(String.Format("{0}: {1}", item.Path, failure));
                }
            }
            _logger.AddInfo(String.Format("Entries checked: {0}, failed: {1}", checkedItems.Length, failedItems.Count));
        }

        private static string GetFailure(InstalledItem item)
        {
            if (item.Type == EntryType.Directory)
            {
                return Directory.Exists(item.Path) ? null : "directory not found";
            }
            var file = new FileInfo(item.Path);
            if (!file.Exists)
            {
                return "file not found";
            }
            if (file.Length == 0 && !item.CanBeZero)
            {
                return "file is empty";
            }
            if (item.Checksum != null &&
                !string.Equals(item.Checksum, HashCalculator.Calculate(item.Path), StringComparison.OrdinalIgnoreCase))
            {
                return "checksum does not match";
            }
            return null;
        }
    }
}
