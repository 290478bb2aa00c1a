// Does the host's part for the EventLogCollector plug-in with the stand-ins of stubs/.
// Usage: dotnet run --project example -- <Datatype>... [--item <ItemId>] [--resume]
using DCF.Common;
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.Common.Identifiers;

// Runs the collector as its host would: it points the collector's inputs at the stubs directory,
// starts it, can send a resume-from-sleep notice, then collects each datatype named on the command
// line. Every item is printed as its id followed by the message in JSON. OnStop runs even when
// collection fails, and the exit code is 1 when any datatype threw.
var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
foreach (var (name, value) in new[] { ("EVENTLOG_DIR", Path.Combine(stubs, "eventlogs")), ("REGISTRY_FILE", Path.Combine(stubs, "registry.reg")) })
{
    // A value that is already set and non-empty is kept, so a caller can point either variable
    // elsewhere.
    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))) Environment.SetEnvironmentVariable(name, value);
}
Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

var datatypes = new List<string>();
var itemId = ItemId.All;
var resume = false;
var refused = false;
for (var i = 0; i < args.Length; i++)
{
    // ++i consumes the value so it is not also read as a datatype; any other argument, including
    // an unknown flag, becomes a datatype name.
    if (args[i] == "--item" && i + 1 < args.Length) itemId = new ItemId(args[++i]);
    else if (args[i] == "--resume") resume = true;
    else datatypes.Add(args[i]);
}

var notifications = new SystemNotificationPlugin();
var plugin = new EventLogCollector(new Agent(notifications));
using var valueChanged = new ManualResetEventSlim();
// A ManualResetEventSlim stays set, so once any notice has arrived every later wait returns at
// once.
plugin.DatatypeValueChanged += (_, _) => valueChanged.Set();
plugin.OnStart();
if (resume)
{
    _ = notifications.Deliver(new SuspendResumeNotificationEvent { Type = SuspendResumeNotificationEvent.SuspendResumeType.PBT_APMRESUMEAUTOMATIC });
}

try
{
    foreach (var datatype in datatypes)
    {
        // Only the uptime datatype waits; after a timeout the error is printed and the collection
        // still runs.
        if (datatype == nameof(OperatingSystemUptimeInfo) && !valueChanged.Wait(TimeSpan.FromSeconds(45)))
        {
            Console.Error.WriteLine("no value-changed notice within 45 seconds");
        }

        try
        {
            // ToList runs the whole collection inside the try, so errors it throws are caught
            // below and the remaining datatypes still run.
            var items = plugin.Collect(new DatatypeId(datatype), itemId, CancellationToken.None).ToList();
            var descriptor = DatatypesReflection.Descriptor.MessageTypes.First(m => m.Name == datatype);
            foreach (var item in items)
            {
                Console.WriteLine($"{item.ItemId} {JsonFormatter.Default.Format(descriptor.Parser.ParseFrom(item.SerializedBlob))}");
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{datatype}: {e.Message}");
            refused = true;
        }
    }
}
finally
{
    plugin.OnStop();
}

return refused ? 1 : 0;
