using System.Text;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins.EventLog.Utilities
{
    /// <summary>
    /// Reads the CrashControl registry settings and the bug check data in the header of a kernel
    /// memory dump file.
    /// </summary>
    internal class BsodRetriever : IBsodRetriever
    {
        private const string CrashControlPath = @"HKLM\SYSTEM\CurrentControlSet\Control\CrashControl";
        private readonly IDtpLog _log;

        /// <summary>
        /// The CrashDumpEnabled values of the Startup and Recovery settings.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> CrashDumpSettings = new Dictionary<int, string>
        {
            {0, "None"},
            {1, "Complete memory dump"},
            {2, "Kernel memory dump"},
            {3, "Small memory dump"},
            {7, "Automatic memory dump"}
        };

        public BsodRetriever(IDtpLog log)
        {
            _log = log;
        }

        public string GetKernelModeMemoryDumpSetting()
        {
            using var crashControl = RegistryHelper.OpenRegistryKeyFromFullName(CrashControlPath);
            var value = crashControl?.GetValue("CrashDumpEnabled");
            if (value is int setting && CrashDumpSettings.TryGetValue(setting, out var name))
            {
                return name;
            }

            _log.Error($"{nameof(GetKernelModeMemoryDumpSetting)}: unknown CrashDumpEnabled value '{value}'");
            return null;
        }

        public List<FileInfo> GetSmallMemoryDumpFiles()
        {
            using var crashControl = RegistryHelper.OpenRegistryKeyFromFullName(CrashControlPath);
            if (crashControl?.GetValue("MinidumpDir") is not string minidumpDir)
            {
                _log.Error($"{nameof(GetSmallMemoryDumpFiles)}: MinidumpDir is not set");
                return [];
            }

            var directory = new DirectoryInfo(Environment.ExpandEnvironmentVariables(minidumpDir));
            return directory.Exists ? directory.GetFiles("*.dmp").ToList() : [];
        }

        /// <summary>
        /// Reads the bug check code and parameters from the dump header: "PAGEDU64" for 64-bit
        /// dumps (code at 0x38, four 64-bit parameters from 0x40), "PAGEDUMP" for 32-bit dumps
        /// (code at 0x20, four 32-bit parameters from 0x24). Returns null for a missing file or one
        /// that is not a dump.
        /// </summary>
        public BsodEvent GetBsodDataFromDump(string dumpFilePath, Timestamp bugCheckTime)
        {
            try
            {
                using var reader = new BinaryReader(File.OpenRead(dumpFilePath));
                var signature = Encoding.ASCII.GetString(reader.ReadBytes(8));
                var is64Bit = signature == "PAGEDU64";
                if (!is64Bit && signature != "PAGEDUMP")
                {
                    _log.Error($"{nameof(GetBsodDataFromDump)}: {dumpFilePath} is not a memory dump file");
                    return null;
                }

                reader.BaseStream.Position = is64Bit ? 0x38 : 0x20;
                var code = reader.ReadUInt32();
                if (is64Bit)
                {
                    reader.BaseStream.Position = 0x40;
                }

                var parameters = Enumerable.Range(0, 4).Select(_ => is64Bit ? reader.ReadUInt64() : reader.ReadUInt32()).ToArray();
                var parameterFormat = is64Bit ? "x16" : "x8";
                return new BsodEvent
                {
                    DumpFilePath = dumpFilePath,
                    EventTime = bugCheckTime,
                    BugCheckTime = bugCheckTime,
                    BugCheckCode = code,
                    BugCheckParam1 = parameters[0],
                    BugCheckParam2 = parameters[1],
                    BugCheckParam3 = parameters[2],
                    BugCheckParam4 = parameters[3],
                    BugCheckString = $"0x{code:x8} ({string.Join(", ", parameters.Select(p => "0x" + p.ToString(parameterFormat)))})"
                };
            }
            catch (Exception e)
            {
                _log.Error($"{nameof(GetBsodDataFromDump)}: unable to read the dump file {dumpFilePath}").Debug(e);
                return null;
            }
        }
    }
}
