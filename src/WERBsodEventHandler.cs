/*
 * Turns error-report records into WERBsodEvent messages, but only for the BlueScreen kind. IsValid
 * rejects other report kinds and records with 19 or fewer properties, and ParseEvent returns null
 * for those. The bug check code is parsed from hex, while the four parameters stay as their text.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Turns "Windows Error Reporting" event 1001 records of the BlueScreen kind from the
    /// Application log into WERBsodEvent messages.
    /// </summary>
    internal class WERBsodEventHandler : EventLogHandler<WERBsodEvent>
    {
        /// <summary>
        /// The comparison with property 2 is exact and case-sensitive.
        /// </summary>
        private const string BlueScreenEventName = "BlueScreen";
        private readonly IDtpLog _log;
        private int _werBsodEventIndex = 0;
        private readonly DateTime _collectedFromTime;

        public WERBsodEventHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
        }

        /// <summary>
        /// The id matches BsodHandler's BugCheck id, but the provider and the log differ, so the
        /// two queries do not overlap.
        /// </summary>
        protected override int[] EventId => new[] { 1001 };

        protected override string ProviderName => "Windows Error Reporting";

        protected override string EventLocation => "Application";

        public override string EventType => nameof(WERBsodEvent);

        public override int EventIndex => _werBsodEventIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            // ParseEvent reads indexes 0 to 19; other kinds of error report share the event id.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 19 && eventRecord.Properties[2]?.Value?.ToString() == BlueScreenEventName;
        }

        public override WERBsodEvent? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            // Property 7 is read in base 16, where an optional "0x" prefix is allowed; for
            // example, "9f" gives 159, and null gives 0. Properties 1, 3, 4, 6 and 12 to 18 are
            // not read.
            return new WERBsodEvent
            {
                EventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime()),
                OriginalRecordId = eventRecord.RecordId,
                Severity = eventRecord.Level is { } level && SeverityLUT.TryGetValue(level, out var severity) ? severity : default,
                FaultBucket = eventRecord.Properties[0]?.Value?.ToString(),
                EventName = eventRecord.Properties[2]?.Value?.ToString(),
                OsVersion = eventRecord.Properties[5]?.Value?.ToString(),
                BugCheckCode = Convert.ToUInt32(eventRecord.Properties[7]?.Value?.ToString(), 16),
                BugCheckParam1 = eventRecord.Properties[8]?.Value?.ToString(),
                BugCheckParam2 = eventRecord.Properties[9]?.Value?.ToString(),
                BugCheckParam3 = eventRecord.Properties[10]?.Value?.ToString(),
                BugCheckParam4 = eventRecord.Properties[11]?.Value?.ToString(),
                ReportId = eventRecord.Properties[19]?.Value?.ToString()
            };
        }
    }
}
