/*
 * Gives each test a fresh temporary folder and points the plug-in's event, store and registry
 * locations at it through environment variables. Only after that does it build the
 * EventLogCollector, so the plug-in reads that test's files. Helpers append XML event records to
 * per-channel files and write registry text and dump headers. Collection goes through
 * Plugin.Collect, and each item's blob is decoded into its message type. Dispose deletes the
 * folder.
 */
using DCF.Common;
using Google.Protobuf;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Xunit;

// The stand-ins are pointed at each test's folder through environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EventLogCollectorTests;

/// <summary>Gives each test its own event, store and registry files and drives the plug-in as the host does.</summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// This is a stubs folder four levels above the test output directory.
    /// </summary>
    protected static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    protected readonly string Dir = Directory.CreateTempSubdirectory("eventlog-tests").FullName;
    protected readonly SystemNotificationPlugin Notifications = new();
    protected readonly EventLogCollector Plugin;

    protected PluginTest()
    {
        Environment.SetEnvironmentVariable("EVENTLOG_DIR", Dir);
        Environment.SetEnvironmentVariable("PERSISTENT_STORE_FILE", Path.Combine(Dir, "store.json"));
        Environment.SetEnvironmentVariable("REGISTRY_FILE", Path.Combine(Dir, "registry.reg"));
        // Clearing this makes process-creation auditing read as off unless a test sets it.
        Environment.SetEnvironmentVariable("AUDITPOL_PROCESS_CREATION", null);
        // With Stubs first on PATH, programs there are found before same-named ones later in the
        // list.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Plugin = new EventLogCollector(new Agent(Notifications));
    }

    /// <summary>Now, in whole seconds, less the given minutes.</summary>
    protected static DateTime Ago(double minutes)
    {
        var now = DateTime.UtcNow;
        // Dropping the sub-second ticks turns 12:00:05.734 into 12:00:05.000, so times round-trip
        // through the o format and compare equal; negative minutes give future times.
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)).AddMinutes(-minutes);
    }

    /// <summary>
    /// Each record takes one line; EventRecordID repeats the event id, a null property becomes an
    /// empty Data element, and the Message is the provider plus the id.
    /// </summary>
    protected static string Event(string provider, int id, DateTime time, params string[] data) =>
        $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='{provider}'/><EventID>{id}</EventID>" +
        $"<Level>2</Level><TimeCreated SystemTime='{time:o}'/><EventRecordID>{id}</EventRecordID></System>" +
        $"<EventData>{string.Concat(data.Select(d => d == null ? "<Data/>" : $"<Data>{d}</Data>"))}</EventData><RenderingInfo><Message>{provider} {id}</Message></RenderingInfo></Event>\n";

    /// <summary>
    /// Appends to one file per channel, with / written as %4, so
    /// Microsoft-Windows-Diagnostics-Performance/Operational becomes
    /// Microsoft-Windows-Diagnostics-Performance%4Operational.xml.
    /// </summary>
    protected void Write(string channel, params string[] events) =>
        File.AppendAllText(Path.Combine(Dir, channel.Replace("/", "%4") + ".xml"), string.Concat(events));

    /// <summary>
    /// The datatype id is the protobuf type's name, and a null item id asks for all items.
    /// </summary>
    protected List<CollectionDatatypeItem> CollectItems<T>(string itemId = null) =>
        Plugin.Collect(new DatatypeId(typeof(T).Name), itemId == null ? ItemId.All : new ItemId(itemId), CancellationToken.None).ToList();

    protected List<T> Collect<T>(string itemId = null) where T : IMessage<T>, new() =>
        CollectItems<T>(itemId).Select(item => new MessageParser<T>(() => new T()).ParseFrom(item.SerializedBlob)).ToList();

    /// <summary>Two BugCheck records; the first names a dump file that isn't there.</summary>
    protected void WriteBugChecks(DateTime first, DateTime second)
    {
        // Overwrites the registry file with CrashDumpEnabled 3 and a MinidumpDir inside the test
        // folder, which is where WriteDump puts its files.
        File.WriteAllText(Path.Combine(Dir, "registry.reg"),
            $"[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\CrashControl]\n\"CrashDumpEnabled\"=dword:00000003\n\"MinidumpDir\"=\"{Dir}/Minidump\"\n");
        Directory.CreateDirectory(Path.Combine(Dir, "Minidump"));
        const string bugCheck = "0x0000001a (0x0000000000041790, 0xffffe00000000000, 0x0000000000000001, 0x0000000000000000)";
        Write("System",
            Event("Microsoft-Windows-WER-SystemErrorReporting", 1001, first, bugCheck, "/missing/MEMORY.DMP", "report-1"),
            Event("Microsoft-Windows-WER-SystemErrorReporting", 1001, second, bugCheck, "/missing/MEMORY.DMP", "report-2"));
    }

    /// <summary>A small dump whose header holds the code and the parameters 0x1000 to 0x1003.</summary>
    protected void WriteDump(string signature, DateTime written, uint code)
    {
        var path = Path.Combine(Dir, "Minidump", $"{code:x}.dmp");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            // The signature is padded with zeros to 0x60 bytes, which covers every field written
            // below.
            writer.Write(System.Text.Encoding.ASCII.GetBytes(signature.PadRight(0x60, '\0')));
            var is64Bit = signature == "PAGEDU64";
            // PAGEDU64 puts the code at 0x38 and four 8-byte parameters from 0x40 to 0x60; any
            // other signature puts the code at 0x20 and four 4-byte parameters from 0x24.
            writer.Seek(is64Bit ? 0x38 : 0x20, SeekOrigin.Begin);
            writer.Write(code);
            writer.Seek(is64Bit ? 0x40 : 0x24, SeekOrigin.Begin);
            for (uint i = 0; i < 4; i++)
            {
                if (is64Bit) writer.Write(0x1000UL + i); else writer.Write(0x1000U + i);
            }
        }

        // The time is set after the writer closes, and the pairing with BugCheck records goes by
        // it.
        File.SetLastWriteTimeUtc(path, written);
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
