/*
 * Reads WLAN AutoConfig security events 11005 and 11006 from the Operational channel and builds a
 * WirelessSecurityEvent from each. ParseEvent logs and returns null for a record that fails
 * IsValid. Otherwise it keeps the raw event id, marks success by comparing that id with 11005, and
 * copies the interface description and SSID from indexes 0 and 3. Only failure records with at
 * least eight properties also get a reason code and text.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Turns "Microsoft-Windows-WLAN-AutoConfig" wireless security events, 11005 (succeeded) and
    /// 11006 (failed), into WirelessSecurityEvent messages.
    /// </summary>
    internal class WirelessSecurityHandler : EventLogHandler<WirelessSecurityEvent>
    {
        private const int SecuritySucceededEventId = 11005;
        private const int SecurityFailedEventId = 11006;
        private readonly IDtpLog _log;
        /// <summary>
        /// Per-instance counter behind EventIndex: each read returns it and then adds one.
        /// </summary>
        private int _wirelessSecurityEventIndex = 0;
        private readonly DateTime _collectedFromTime;

        public WirelessSecurityHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
        }

        protected override int[] EventId => new[] { SecuritySucceededEventId, SecurityFailedEventId };

        protected override string ProviderName => "Microsoft-Windows-WLAN-AutoConfig";

        protected override string EventLocation => "Microsoft-Windows-WLAN-AutoConfig/Operational";

        public override string EventType => nameof(WirelessSecurityEvent);

        public override int EventIndex => _wirelessSecurityEventIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            // ParseEvent reads indexes 0 to 3; the failure reason at 6 and 7 only when present.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 3;
        }

        public override WirelessSecurityEvent? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            var result = new WirelessSecurityEvent
            {
                EventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime()),
                OriginalRecordId = eventRecord.RecordId,
                Severity = eventRecord.Level is { } level && SeverityLUT.TryGetValue(level, out var severity) ? severity : default,
                EventID = eventRecord.Id,
                Succeeded = eventRecord.Id == SecuritySucceededEventId,
                InterfaceDescription = eventRecord.Properties[0]?.Value?.ToString(),
                Ssid = eventRecord.Properties[3]?.Value?.ToString()
            };

            // A failure record with seven or fewer properties keeps ReasonCode and ReasonText at
            // their defaults.
            if (eventRecord.Id == SecurityFailedEventId && eventRecord.Properties.Count > 7)
            {
                // A null value converts to 0. Text that is not a decimal number, or that exceeds
                // uint.MaxValue, throws out of ParseEvent. For example, "8" gives 8.
                result.ReasonCode = Convert.ToUInt32(eventRecord.Properties[6]?.Value?.ToString());
                result.ReasonText = eventRecord.Properties[7]?.Value?.ToString();
            }

            return result;
        }
    }
}
