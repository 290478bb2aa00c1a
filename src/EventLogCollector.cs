using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.EventLog.Utilities;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Metadata;
using DCF.Common;
using DCF.Interfaces;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// This is the implementation of the DTP Plugin interface
    /// All DTP Plugins must have this interface
    /// The DTP host will fill in the properties after the Plugin is constructed during host startup
    /// </summary>
    [DtpPlugin(Id, Name, Description)]
    [PluginRequires(Id = "{b06f1a67-adc4-44e2-9cb8-d178e3d5f0c5}", Version = "2.2.2.7456")]
    public partial class EventLogCollector : BaseCollectorPlugin
    {
        private const string Id = "{feba3e40-957a-4852-8d28-03220601e1fe}";
        private const string Name = "EventLog Collector Plugin";
        private const string LogId = "EventLog";
        private const string Description = "Collect the information of Event Logs";
        private readonly IBsodRetriever _bsodRetriever;
        private const double ThirtySecondsInMs = 30000;
        private readonly Lazy<IRegistryCrashDumpFinder> _crashDumpFinder = new(() => new RegistryCrashDumpFinder());
        /// <summary>
        /// Reads the configured dump file location from the CrashControl registry key; returns null
        /// when the key or the DumpFile value is missing, or when the value is not a string.
        /// </summary>
        private class RegistryCrashDumpFinder : IRegistryCrashDumpFinder
        {
            private const string RegistryPath = @"HKLM\SYSTEM\CurrentControlSet\Control\CrashControl";
            public string GetCrashDumpPath()
            {
                using var crashControl = RegistryHelper.OpenRegistryKeyFromFullName(RegistryPath);
                if (crashControl != null)
                {
                    var dumpFile = crashControl.GetValue("DumpFile");
                    if (dumpFile != null)
                    {
                        return dumpFile as string;
                    }
                }
                return null;
            }
        }

        private readonly IAgent _agent;
        private readonly IEventLogGetterCreator _getterCreator;
        private readonly DateTimePersistentStore _dateTimePersistentStore;
        private const string LastCollectingTimeKeyPostfix = "LastCollectingTime";
        internal const string ErrorMessage = "Failure during the collection of Events from Windows Event Log.";

        /// <summary>
        /// Construct the event log collector plugin instance
        /// </summary>
        /// <param name="agent">the agent instance</param>
        public EventLogCollector(IAgent agent) : base(LogId)
        {
            _agent = agent;
            _getterCreator = new EventLogGetterCreator(_log);
            _dateTimePersistentStore = new DateTimePersistentStore(_log, new PersistentStore(_log));
            _bsodRetriever = new BsodRetriever(_log);
        }

        /// <inheritdoc />
        public override void OnStart()
        {
            using (DebugEx.TraceEntryAndExit())
            {
                base.OnStart();
                OnStartOfEventLogSuspendResume();
            }
        }

        /// <inheritdoc />
        public override void OnStop()
        {
            using (DebugEx.TraceEntryAndExit())
            {
                base.OnStop();
                OnStopOfEventLogSuspendResume();
            }
        }

        /// <summary>
        /// Get last collecting time by event name from persistent store,
        /// if there was no entry of the event in persistent store or last collecting time was more than 7 days,
        /// 7 days ago will be return.
        /// </summary>
        /// <param name="eventName">the name of the windows event log</param>
        /// <returns>last collecting time of the windows event log</returns>
        private DateTime GetLastCollectingTimeByEvent(string eventName)
        {
            // The store key is the event name plus "LastCollectingTime", so each event kind keeps
            // its own watermark; renaming an event type resets its history to the 7-day default.
            var lastCollectingTime = _dateTimePersistentStore.GetTimeInfo(eventName + LastCollectingTimeKeyPostfix);

            // A stored time in either direction more than 7 days from now (including a future time
            // from a clock change or an unset store value) is replaced by now minus 7 days, so a
            // collection never reaches back further than a week.
            if ((DateTime.UtcNow - lastCollectingTime).Duration() < TimeSpan.FromDays(7))
            {
                _log.Trace($"{nameof(GetLastCollectingTimeByEvent)}: Last collecting time is {lastCollectingTime}");
                return lastCollectingTime;
            }

            _log.Trace($"{nameof(GetLastCollectingTimeByEvent)}: Last collecting time is {lastCollectingTime} which is over 7 days from now, return default value 7 days instead.");
            return DateTime.UtcNow.AddDays(-7);
        }

        /// <summary>
        /// Set last collecting time by event name from persistent store.
        /// </summary>
        /// <param name="eventName">the name of the windows event log</param>
        /// <param name="collectingTime">the last collecting time of the windows event log</param>
        private void SetLastCollectingTimeByEvent(string eventName, DateTime collectingTime)
        {
            _dateTimePersistentStore.SetTimeInfo(eventName + LastCollectingTimeKeyPostfix, collectingTime);
        }

        /// <summary>
        /// Collects the Application Crash Event
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected ApplicationCrashEvent.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<ApplicationCrashEvent>> CollectCrashData(ItemId itemId, CancellationToken cancellationToken)
        {
            // The start time is read before collecting and the new watermark is taken after, so
            // records written during the collection can appear in this run and again in the next.
            var result = CollectDataHelper<ApplicationCrashEvent, ApplicationCrashHandler>(new ApplicationCrashHandler(_log, GetLastCollectingTimeByEvent(nameof(ApplicationCrashEvent))), itemId, cancellationToken);
            // The watermark is saved after the helper returns; if the helper throws, it is not
            // advanced and the same window is read again next time.
            SetLastCollectingTimeByEvent(nameof(ApplicationCrashEvent), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the Application Hang Event
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected ApplicationHangEvent.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<ApplicationHangEvent>> CollectHangData(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<ApplicationHangEvent, ApplicationHangHandler>(new ApplicationHangHandler(_log, GetLastCollectingTimeByEvent(nameof(ApplicationHangEvent))), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(ApplicationHangEvent), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the Bsod windows event log
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected BsodEventList.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<BsodEventList>> CollectBsodEventList(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<BsodEventList, BsodEventListHandler>(new BsodEventListHandler(_log, GetLastCollectingTimeByEvent(nameof(BsodEventList))), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(BsodEventList), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the Performance Event Log
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected DiagnosticPerformanceEvent.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<DiagnosticPerformanceEvent>> CollectDiagnosticPerformanceData(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<DiagnosticPerformanceEvent, DiagnosticPerformanceHandler>(new DiagnosticPerformanceHandler(_log, GetLastCollectingTimeByEvent(nameof(DiagnosticPerformanceEvent))), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(DiagnosticPerformanceEvent), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the Unexpected Shutdown Event
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected UnexpectedShutdownEvent.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<UnexpectedShutdownEvent>> CollectUnexpectedShutdownData(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<UnexpectedShutdownEvent, UnexpectedShutdownHandler>(new UnexpectedShutdownHandler(_log, GetLastCollectingTimeByEvent(nameof(UnexpectedShutdownEvent))), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(UnexpectedShutdownEvent), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the Wifi Connect Event
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected WiFiConnectEvent.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<WiFiConnectEvent>> CollectWifiConnectData(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<WiFiConnectEvent, WiFiConnectHandler>(new WiFiConnectHandler(_log, GetLastCollectingTimeByEvent(nameof(WiFiConnectEvent))), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(WiFiConnectEvent), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the Wireless Security Event
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected WirelessSecurityEvent.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<WirelessSecurityEvent>> CollectWirelessSecurityData(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<WirelessSecurityEvent, WirelessSecurityHandler>(new WirelessSecurityHandler(_log, GetLastCollectingTimeByEvent(nameof(WirelessSecurityEvent))), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(WirelessSecurityEvent), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the OS Boot Info
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected OS boot info.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<OsBootInfo>> CollectOsBootData(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<OsBootInfo, OsBootInfoHandler>(new OsBootInfoHandler(_log, GetLastCollectingTimeByEvent(nameof(OsBootInfo)), _dateTimePersistentStore), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(OsBootInfo), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the OS Restart Shutdown Info
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected OS Restart Shutdown info.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<OsRestartShutdownInfo>> CollectRestartShutdownData(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<OsRestartShutdownInfo, OsRestartShutdownInfoHandler>(new OsRestartShutdownInfoHandler(_log, GetLastCollectingTimeByEvent(nameof(OsRestartShutdownInfo)), _dateTimePersistentStore), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(OsRestartShutdownInfo), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Collects the BSOD event
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected BSOD info.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<BsodEvent>> CollectBsodData(ItemId itemId, CancellationToken cancellationToken)
        {
            // Each BSOD event record is paired with at most one small dump and enriched from a
            // dump file, and each record is handled independently so one bad record does not stop
            // the others.
            List<CollectionDatatypeItem<BsodEvent>> collectionResult = [];
            string kernelModePath = _bsodRetriever.GetKernelModeMemoryDumpSetting();
            var smallMemoryDumpFiles = _bsodRetriever.GetSmallMemoryDumpFiles();
            // Read once before the loop so every record is compared against the same watermark.
            var lastCollectingTime = GetLastCollectingTimeByEvent(nameof(BsodEvent));
            foreach (var item in CollectDataHelper<BsodEvent, BsodHandler>(new BsodHandler(_log, GetLastCollectingTimeByEvent(nameof(BsodEvent))), itemId, cancellationToken))
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var specific = BsodEvent.Parser.ParseFrom(item.SerializedBlob);

                    if (specific == null)
                    {
                        _log.Error($"{nameof(CollectBsodData)}: parsing BSOD event failed");
                        continue;
                    }

                    // if the dump file path is null, skip adding BSOD from big dump.
                    if (string.IsNullOrEmpty(specific.DumpFilePath))
                    {
                        _log.Error($"{nameof(CollectBsodData)}: BSOD DumpFilePath null or empty");
                        continue;
                    }

                    // create bsod report's item id with bugcheck time.
                    ItemId reportItemId = new ItemId($"BsodEvent_{specific.BugCheckTime.ToDiagnosticString().Trim('"').Replace("Z", "")}");

                    // skip collecting BSOD report if it has been processed before
                    if (lastCollectingTime.ToTimestamp() > specific.BugCheckTime)
                    {
                        _log.Error($"{nameof(CollectBsodData)}: Skip the ItemId [{reportItemId}] since has been processed before");
                        continue;
                    }

                    var bsodTimeStamp = specific.BugCheckTime.ToDateTime().ToUniversalTime();
                    string smallDumpPath = string.Empty;
                    // Starts at double.MinValue so that the first candidate within the window
                    // always has a smaller absolute deviation.
                    var smallDumpDeviation = double.MinValue;
                    if (smallMemoryDumpFiles != null)
                    {
                        var matchedSmallDumpFileIndex = -1;
                        foreach (var smallMemoryDumpFile in smallMemoryDumpFiles)
                        {
                            var dumpLastWriteTimeUtc = smallMemoryDumpFile.LastWriteTimeUtc;
                            var deviation = (dumpLastWriteTimeUtc.Subtract(bsodTimeStamp)).TotalMilliseconds;
                            // A dump matches only if it was written at or before the bugcheck time
                            // and no more than 30 seconds earlier. For example, a dump written
                            // 12,000 ms before the bugcheck has deviation -12000 and qualifies;
                            // one written 1 ms after does not. Among qualifying dumps the closest
                            // one wins.
                            if (deviation <= 0 && Math.Abs(deviation) <= ThirtySecondsInMs && Math.Abs(deviation) < Math.Abs(smallDumpDeviation))
                            {
                                matchedSmallDumpFileIndex = smallMemoryDumpFiles.IndexOf(smallMemoryDumpFile);
                                smallDumpPath = smallMemoryDumpFile.FullName;
                                smallDumpDeviation = deviation;
                            }
                        }

                        // remove matched (closest) small memory dump file
                        if (matchedSmallDumpFileIndex != -1)
                        {
                            // The matched dump is removed from the shared list so a later BSOD
                            // record cannot claim the same file.
                            smallMemoryDumpFiles.RemoveAt(matchedSmallDumpFileIndex);
                        }
                    }

                    var fileInfo = new FileInfo(specific.DumpFilePath);
                    // Uses the same at-or-before, within-30-seconds rule as the small dumps, so a
                    // leftover dump file from an older crash is not credited to this one.
                    var bigDumpDeviation = fileInfo.Exists ? (fileInfo.LastWriteTimeUtc.Subtract(bsodTimeStamp)).TotalMilliseconds : double.MinValue;
                    var bigDumpFileMatches = fileInfo.Exists && (bigDumpDeviation <= 0 && Math.Abs(bigDumpDeviation) <= ThirtySecondsInMs);

                    // If not found a small memory dump, but we have MEMORY.DMP file with close time stamp (30 sec) then use MEMORY.DMP file path
                    if (!File.Exists(smallDumpPath))
                    {
                        if (!fileInfo.Exists)
                        {
                            _log.Error($"{nameof(CollectBsodData)}: BSOD 'MEMORY.DMP' and 'small memory dump file' not found");
                            // The record is still reported without dump details rather than
                            // dropped, and the same happens when a dump cannot be read.
                            collectionResult.Add(new CollectionDatatypeItem<BsodEvent>(specific, reportItemId, DateTimeOffset.UtcNow));
                            continue;
                        }
                        else 
                        {
                            if (!bigDumpFileMatches)
                            {
                                _log.Error($"{nameof(CollectBsodData)}: {specific.DumpFilePath} doesn't belong to this BSOD");
                                collectionResult.Add(new CollectionDatatypeItem<BsodEvent>(specific, reportItemId, DateTimeOffset.UtcNow));
                                continue;
                            }
                        }
                    }
                    else if (!smallDumpPath.Equals(specific.DumpFilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!fileInfo.Exists || !bigDumpFileMatches)
                        {
                            specific.DumpFilePath = smallDumpPath;
                        }
                        
                    }

                    BsodEvent bsodDump = _bsodRetriever.GetBsodDataFromDump(specific.DumpFilePath, specific.BugCheckTime);

                    if (bsodDump == null)
                    {
                        _log.Error($"{nameof(CollectBsodData)}: {specific.DumpFilePath} null BSOD dump data");
                        collectionResult.Add(new CollectionDatatypeItem<BsodEvent>(specific, reportItemId, DateTimeOffset.UtcNow));
                        continue;
                    }

                    // Severity always comes from the event record; the other fields come from the
                    // dump and fall back to the record only where the dump left them null.
                    bsodDump.Severity = specific.Severity;
                    bsodDump.OriginalRecordId ??= specific.OriginalRecordId;
                    bsodDump.BugCheckCode ??= specific.BugCheckCode;
                    bsodDump.BugCheckDescription ??= specific.BugCheckDescription;
                    bsodDump.BugCheckParam1 ??= specific.BugCheckParam1;
                    bsodDump.BugCheckParam2 ??= specific.BugCheckParam2;
                    bsodDump.BugCheckParam3 ??= specific.BugCheckParam3;
                    bsodDump.BugCheckParam4 ??= specific.BugCheckParam4;
                    bsodDump.BugCheckReportID ??= specific.BugCheckReportID;
                    bsodDump.BugCheckString ??= specific.BugCheckString;
                    bsodDump.KernelModeCrashDumpSetting = kernelModePath;

                    collectionResult.Add(new CollectionDatatypeItem<BsodEvent>(bsodDump, reportItemId, DateTimeOffset.UtcNow));
                }
                catch (Exception ex)
                {
                    _log.Error($"{nameof(CollectBsodData)} Unable to get BSOD data from BugCheck event log or Kernel-Mode Memory Dump file").Debug(ex);
                }
            }

            // If the collection task has been cancelled, we will return a empty list to discard this collection.
            if (cancellationToken.IsCancellationRequested)
            {
                _log.Error($"{nameof(CollectBsodData)}: The current collection task has been canceled");
                return [];
            }

            SetLastCollectingTimeByEvent(nameof(BsodEvent), DateTime.UtcNow);
            return collectionResult;
        }

        /// <summary>
        /// Collects the WERBsodEvent Event
        /// </summary>
        /// <param name="itemId">The id to use when fetching data</param>
        /// <param name="cancellationToken">A token to stop this work if needed</param>
        /// <returns>The collected WERBsodEvent.</returns>
        [CollectionMethod]
        private List<CollectionDatatypeItem<WERBsodEvent>> CollectWERBsodEvent(ItemId itemId, CancellationToken cancellationToken)
        {
            var result = CollectDataHelper<WERBsodEvent, WERBsodEventHandler>(new WERBsodEventHandler(_log, GetLastCollectingTimeByEvent(nameof(WERBsodEvent))), itemId, cancellationToken);
            SetLastCollectingTimeByEvent(nameof(WERBsodEvent), DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Helper function to implement common code across event collection functions.
        /// </summary>
        /// <typeparam name="T">The type of datatype message</typeparam>
        /// <typeparam name="H">The type of handler class</typeparam>
        /// <param name="handler">The handler object.</param>
        /// <param name="itemId">The itemid.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A list of collected events</returns>
        private List<CollectionDatatypeItem<T>> CollectDataHelper<T, H>(H handler, ItemId itemId, CancellationToken cancellationToken) where T : class, IMessage<T>, IMetadataProvider<ICollectionDatatypeMetadata>, new() where H : EventLogHandler<T>
        {
            using (EventLogGetter getter = _getterCreator.Create())
            {
                // Null from the getter is treated as "nothing collected", not as an error.
                var eventLog = getter.GetEventLog<T>(handler);

                if (eventLog == null)
                {
                    return [];
                }

                // A specific item id must match exactly one collected record; zero or several
                // matches throw ArgumentOutOfRangeException.
                if (itemId.IsAll)
                {
                    return eventLog.Select(e => new CollectionDatatypeItem<T>(e.Value.Item1, e.Key, e.Value.Item2)).ToList();
                }

                List<CollectionDatatypeItem<T>> result = eventLog.Where(e => e.Key == itemId).Select(e => new CollectionDatatypeItem<T>(e.Value.Item1, e.Key, e.Value.Item2)).ToList();

                if (result.Count != 1)
                {
                    throw new ArgumentOutOfRangeException($"got no or more than 1 specific data by item ID: {itemId}");
                }

                return result;
            }
        }

        private void UpdateCollectionProcessStartTime(DateTime now = default)
        {
            // Passing default (or nothing) stamps the current UTC time; an explicit value is kept,
            // which lets a caller fix the start time.
            _collectionProcessStartUtcTime = now == default ? DateTime.UtcNow : now;
        }

        private DateTime CollectionProcessStartTime => _collectionProcessStartUtcTime;

        private async Task UpdateProcessCreationAuditStateAsync()
        {
            var processRunner = new ProcessRunner(Environment.SystemDirectory);
            var cancellationToken = _cancellation.Token;
            var output = new StringBuilder();

            // This plugin is compatible with older windows, and their audit.exe (auditpol.exe) versions may vary.
            // If the audit.exe version isn't compatible with this plugin, below command won't work and return exception.
            var process = await processRunner.RunProcess("auditpol.exe", "/get /subcategory:\"Process Creation\"", (_, outLine) => output.Append(outLine.Data), null, cancellationToken);
            if (process == null)
            {
                _log.Error("The ProcessRunner failed to start.");
                return;
            }

            // Cancellation kills auditpol so that waiting for its exit cannot block shutdown; the
            // registration is disposed once the wait ends.
            using (cancellationToken.Register(() =>
            {
                _log.Debug("Stopping auditpol.exe");
                process.Kill().GetAwaiter().GetResult();
            }))
            {
                await process.WaitForExitAsync();
                var result = output.ToString().TrimEnd();
                // Process creation auditing counts as enabled only when the output ends with
                // "Success" or "Success and Failure". Any other output, including "Failure" alone
                // or "No Auditing", sets it to false.
                _isProcessCreationEnabled = result.EndsWith("Success and Failure") || result.EndsWith("Success");
            }
        }

        /// <summary>
        /// Trigger for periodic retrieving, only additional retrievals (for the first phase retrieving duration),
        /// the first timed retrieval will be happened outside of the application of DTAgent.
        /// </summary>
        private async Task PeriodicRetrievingTriggerAsync()
        {
            try
            {
                // Signalling starts 30 seconds after startup, every 30 seconds for the first 15
                // minutes and then every 60 minutes. A successful collection in the polling thread
                // also switches to the 60-minute interval early.
                await Task.Delay(_initialRetrievingDelay, _cancellation.Token);
                var start = DateTime.Now;

                while (!_cancellation.Token.IsCancellationRequested)
                {
                    _signal.Set();

                    // This uses local time, so a local clock change can lengthen or shorten phase
                    // one.
                    if (DateTime.Now - start >= _phaseOneRetrievingDuration)
                    {
                        _retrievingInterval = _phaseTwoRetrievingInterval;
                    }

                    await Task.Delay(_retrievingInterval, _cancellation.Token);
                }
            }
            catch (TaskCanceledException)
            {
                _log.Debug($"task {nameof(PeriodicRetrievingTriggerAsync)} is cancelled");
            }
            catch (Exception ex)
            {
                _log.Error($"unexpected error in {nameof(PeriodicRetrievingTriggerAsync)}").Debug(ex);
            }
        }

        private static readonly TimeSpan _initialRetrievingDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _phaseOneRetrievingInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _phaseTwoRetrievingInterval = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan _phaseOneRetrievingDuration = TimeSpan.FromMinutes(15);
    }
}
