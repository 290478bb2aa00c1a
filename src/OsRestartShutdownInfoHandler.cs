/*
 * Turns restart and shutdown records into OsRestartShutdownInfo messages by copying properties 0
 * and 2 to 6 as text. LastBootTime and the uptime are filled only when the store holds a boot time
 * that is not after the event. OsBootInfoHandler keeps that stored value at the newest boot it has
 * parsed.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.EventLog.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Turns "User32" event 1074 (a process started a restart or shutdown) records from the System
    /// log into OsRestartShutdownInfo messages, with the uptime since the last boot seen.
    /// </summary>
    internal class OsRestartShutdownInfoHandler : EventLogHandler<OsRestartShutdownInfo>
    {
        private readonly IDtpLog _log;
        private int _osRestartShutdownInfoIndex = 0;
        private readonly DateTime _collectedFromTime;
        private readonly DateTimePersistentStore _dateTimePersistentStore;

        public OsRestartShutdownInfoHandler(IDtpLog log, DateTime collectedFromTime, DateTimePersistentStore dateTimePersistentStore)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
            _dateTimePersistentStore = dateTimePersistentStore;
        }

        protected override int[] EventId => new[] { 1074 };

        protected override string ProviderName => "User32";

        protected override string EventLocation => "System";

        public override string EventType => nameof(OsRestartShutdownInfo);

        public override int EventIndex => _osRestartShutdownInfoIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            // ParseEvent reads indexes 0 to 6.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 6;
        }

        public override OsRestartShutdownInfo? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            // The time is kept as a DateTime so the uptime can be subtracted below.
            var eventTime = eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime();
            // Property 1 is not read.
            var result = new OsRestartShutdownInfo
            {
                EventTime = Timestamp.FromDateTime(eventTime),
                OriginalRecordId = eventRecord.RecordId,
                Severity = eventRecord.Level is { } level && SeverityLUT.TryGetValue(level, out var severity) ? severity : default,
                ProcessName = eventRecord.Properties[0]?.Value?.ToString(),
                Reason = eventRecord.Properties[2]?.Value?.ToString(),
                ReasonCode = eventRecord.Properties[3]?.Value?.ToString(),
                ShutdownType = eventRecord.Properties[4]?.Value?.ToString(),
                Comment = eventRecord.Properties[5]?.Value?.ToString(),
                UserName = eventRecord.Properties[6]?.Value?.ToString()
            };

            // The boot that OsBootInfoHandler saved last counts only when it comes before this event.
            var lastBootTime = _dateTimePersistentStore.GetTimeInfo(OsBootInfoHandler.LastBootTimeKey);
            // MinValue means no boot has been stored. A stored boot later than this event, such as
            // a newer boot seen before this older record, leaves both fields unset.
            if (lastBootTime != DateTime.MinValue && lastBootTime <= eventTime)
            {
                result.LastBootTime = Timestamp.FromDateTime(lastBootTime);
                // The cast drops fractions of a second. For example, a boot at 08:00:00 and an
                // event at 10:30:15.7 give 9015.
                result.UptimeInSeconds = (ulong)(eventTime - lastBootTime).TotalSeconds;
            }

            return result;
        }
    }
}
