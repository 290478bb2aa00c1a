using Torritix.TechHub.Datatypes;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins.EventLog.Utilities
{
    /// <summary>
    /// Reads the crash dump settings and the dump files that a BSOD leaves behind.
    /// </summary>
    internal interface IBsodRetriever
    {
        string GetKernelModeMemoryDumpSetting();

        List<FileInfo> GetSmallMemoryDumpFiles();

        BsodEvent GetBsodDataFromDump(string dumpFilePath, Timestamp bugCheckTime);
    }
}
