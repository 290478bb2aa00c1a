/*
 * Turns boot records into OsBootInfo messages. As a side effect it raises the boot time kept in
 * the shared store whenever a record's boot time is newer. OsRestartShutdownInfoHandler reads that
 * stored time to compute uptime. Until a boot has been parsed, restart records see an older boot
 * time or none.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.EventLog.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Turns "Microsoft-Windows-Kernel-General" event 12 (the operating system started) records
    /// from the System log into OsBootInfo messages, and keeps the newest boot time in the store.
    /// </summary>
    internal class OsBootInfoHandler : EventLogHandler<OsBootInfo>
    {
        /// <summary>
        /// The store key of the newest boot time, which the restart and shutdown handler reads.
        /// </summary>
        internal const string LastBootTimeKey = "LastBootTime";
        private readonly IDtpLog _log;
        private int _osBootInfoIndex = 0;
        private readonly DateTime _collectedFromTime;
        private readonly DateTimePersistentStore _dateTimePersistentStore;

        public OsBootInfoHandler(IDtpLog log, DateTime collectedFromTime, DateTimePersistentStore dateTimePersistentStore)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
            _dateTimePersistentStore = dateTimePersistentStore;
        }

        protected override int[] EventId => new[] { 12 };

        protected override string ProviderName => "Microsoft-Windows-Kernel-General";

        protected override string EventLocation => "System";

        public override string EventType => nameof(OsBootInfo);

        public override int EventIndex => _osBootInfoIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            // ParseEvent reads indexes 0 to 6.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 6;
        }

        public override OsBootInfo? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            // Property 6 is converted through its string. A null value gives DateTime.MinValue,
            // and text that is not a date throws FormatException out of ParseEvent.
            var bootTime = Convert.ToDateTime(eventRecord.Properties[6]?.Value?.ToString()).ToUniversalTime();
            // An unset key reads as DateTime.MinValue, so the first boot is always stored. The
            // stored value keeps the maximum, so an older record parsed later never lowers it.
            if (bootTime > _dateTimePersistentStore.GetTimeInfo(LastBootTimeKey))
            {
                _dateTimePersistentStore.SetTimeInfo(LastBootTimeKey, bootTime);
            }

            // OsVersion joins properties 0 to 3 with dots; for example, 10, 0, 19045 and 1 give
            // "10.0.19045.1", and a null value leaves an empty part. A null BootMode converts to
            // 0, and property 4 is not read.
            return new OsBootInfo
            {
                EventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime()),
                OriginalRecordId = eventRecord.RecordId,
                Severity = eventRecord.Level is { } level && SeverityLUT.TryGetValue(level, out var severity) ? severity : default,
                BootTime = Timestamp.FromDateTime(bootTime),
                OsVersion = string.Join(".", eventRecord.Properties.Take(4).Select(p => p?.Value?.ToString())),
                BootMode = Convert.ToUInt32(eventRecord.Properties[5]?.Value?.ToString())
            };
        }
    }
}
