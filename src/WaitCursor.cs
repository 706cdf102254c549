using System;
using System.Windows.Input;

namespace DiagnosticTool
{
    /// <summary>
    /// Shows the wait cursor until disposed, then puts back the cursor that was set before.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private readonly Cursor _previousCursor;

        public WaitCursor()
        {
            _previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }
    }
}
