namespace Torritix.TechHub.Plugins.EventLog.Utilities
{
    /// <summary>
    /// Finds the configured crash dump file.
    /// </summary>
    internal interface IRegistryCrashDumpFinder
    {
        string GetCrashDumpPath();
    }
}
