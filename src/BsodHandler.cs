/*
 * Turns BugCheck records into BsodEvent messages. The code and the four parameters come from
 * matches of 0x-prefixed hex runs in the first property's text. The dump file path and report id
 * come from properties 1 and 2, and the description comes from the formatted record. Both
 * EventTime and BugCheckTime take the record's creation time in UTC.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Turns "Microsoft-Windows-WER-SystemErrorReporting" event 1001 (BugCheck) records from the
    /// System log into BsodEvent messages.
    /// </summary>
    internal class BsodHandler : EventLogHandler<BsodEvent>
    {
        /// <summary>
        /// These constants are shared with BsodEventListHandler so that both handlers query
        /// identical records.
        /// </summary>
        internal const int BugCheckEventId = 1001;
        internal const string BugCheckProviderName = "Microsoft-Windows-WER-SystemErrorReporting";
        internal const string BugCheckEventLocation = "System";
        private readonly IDtpLog _log;
        private int _bsodEventIndex = 0;
        private readonly DateTime _collectedFromTime;

        public BsodHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
        }

        protected override int[] EventId => new[] { BugCheckEventId };

        protected override string ProviderName => BugCheckProviderName;

        protected override string EventLocation => BugCheckEventLocation;

        public override string EventType => nameof(BsodEvent);

        public override int EventIndex => _bsodEventIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            // ParseEvent reads indexes 0 to 2.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 2;
        }

        public override BsodEvent? ParseEvent(EventRecord eventRecord)
        {
            // The check runs again here because callers such as BsodEventListHandler may call
            // ParseEvent without checking first.
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            // Timestamp.FromDateTime accepts only UTC DateTime values, hence ToUniversalTime. A
            // record with no creation time falls back to default(DateTime).
            var eventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime());
            // The bug check text reads "0x0000009f (0x0000000000000003, 0x..., 0x..., 0x...)":
            // the code, then the four parameters, all in hex.
            var bugCheckString = eventRecord.Properties[0]?.Value?.ToString();
            // Group 1 keeps the digits without "0x". For "0x0000009f (0x0000000000000003, …)",
            // index 0 is "0000009f" and index 1 is "0000000000000003". A null text gives no
            // matches, and every field read from the array stays unset.
            var hexValues = Regex.Matches(bugCheckString ?? string.Empty, "0x([0-9a-fA-F]+)").Select(m => m.Groups[1].Value).ToArray();
            // An index past the last match gives null, so text holding only the code leaves all
            // four parameters unset. A run longer than 16 hex digits makes Convert throw
            // OverflowException.
            ulong? Parameter(int index) => hexValues.Length > index ? Convert.ToUInt64(hexValues[index], 16) : null;

            // A missing Level, or one absent from SeverityLUT, gives the default severity. A code
            // of more than 8 hex digits makes the UInt32 conversion throw.
            return new BsodEvent
            {
                EventTime = eventTime,
                OriginalRecordId = eventRecord.RecordId,
                Severity = eventRecord.Level is { } level && SeverityLUT.TryGetValue(level, out var severity) ? severity : default,
                BugCheckString = bugCheckString,
                BugCheckCode = hexValues.Length > 0 ? Convert.ToUInt32(hexValues[0], 16) : null,
                BugCheckParam1 = Parameter(1),
                BugCheckParam2 = Parameter(2),
                BugCheckParam3 = Parameter(3),
                BugCheckParam4 = Parameter(4),
                DumpFilePath = eventRecord.Properties[1]?.Value?.ToString(),
                BugCheckReportID = eventRecord.Properties[2]?.Value?.ToString(),
                BugCheckTime = eventTime,
                BugCheckDescription = eventRecord.FormatDescription()
            };
        }
    }
}
