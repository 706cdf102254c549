/*
 * Enumerations for entry kinds, for which installer an entry applies to, and for the installer
 * types that GenerateReport switches on.
 */
namespace DiagnosticTool
{
    public enum EntryType
    {
        Directory,
        File
    }

    public enum EntryAction
    {
        All,
        Worldspan,
        Sabre,
        Ignore
    }

    //////////////////////////////////////////////
    // Application Supported Installer Types
    //////////////////////////////////////////////
    public enum InstallerType
    {
        Worldspan,
        Sabre
    }
}
