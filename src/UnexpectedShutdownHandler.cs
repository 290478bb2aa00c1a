/*
 * Turns unexpected-shutdown records into UnexpectedShutdownEvent messages. Properties 0 to 6 are
 * converted from their text: the bug check code to UInt32, the four parameters and the power
 * button time to UInt64, and SleepInProgress kept as text. Nothing catches a failed conversion, so
 * it leaves ParseEvent as an exception.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Turns "Microsoft-Windows-Kernel-Power" event 41 records (the system rebooted without a clean
    /// shutdown) from the System log into UnexpectedShutdownEvent messages.
    /// </summary>
    internal class UnexpectedShutdownHandler : EventLogHandler<UnexpectedShutdownEvent>
    {
        private readonly IDtpLog _log;
        private int _unexpectedShutdownEventIndex = 0;
        private readonly DateTime _collectedFromTime;

        public UnexpectedShutdownHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
        }

        protected override int[] EventId => new[] { 41 };

        protected override string ProviderName => "Microsoft-Windows-Kernel-Power";

        protected override string EventLocation => "System";

        public override string EventType => nameof(UnexpectedShutdownEvent);

        public override int EventIndex => _unexpectedShutdownEventIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            // ParseEvent reads indexes 0 to 6.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 6;
        }

        public override UnexpectedShutdownEvent? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            // These conversions parse decimal text. A null value gives 0, non-numeric text throws
            // FormatException, and a negative or too-large value throws OverflowException.
            return new UnexpectedShutdownEvent
            {
                EventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime()),
                OriginalRecordId = eventRecord.RecordId,
                Severity = eventRecord.Level is { } level && SeverityLUT.TryGetValue(level, out var severity) ? severity : default,
                BugCheckCode = Convert.ToUInt32(eventRecord.Properties[0]?.Value?.ToString()),
                BugCheckParam1 = Convert.ToUInt64(eventRecord.Properties[1]?.Value?.ToString()),
                BugCheckParam2 = Convert.ToUInt64(eventRecord.Properties[2]?.Value?.ToString()),
                BugCheckParam3 = Convert.ToUInt64(eventRecord.Properties[3]?.Value?.ToString()),
                BugCheckParam4 = Convert.ToUInt64(eventRecord.Properties[4]?.Value?.ToString()),
                SleepInProgress = eventRecord.Properties[5]?.Value?.ToString(),
                PowerButtonTimestamp = Convert.ToUInt64(eventRecord.Properties[6]?.Value?.ToString())
            };
        }
    }
}
