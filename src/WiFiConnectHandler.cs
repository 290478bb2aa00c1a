/*
 * Reads WLAN AutoConfig event 8001 records from the Operational channel and copies their fields
 * into WiFiConnectEvent messages. The overrides give the base class the provider, channel and
 * event id to read, the event type name, a running index and the collection start time. ParseEvent
 * calls IsValid first and, for a record that fails it, logs and returns null. Otherwise it maps
 * property indexes 1 to 8 onto named string fields.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Turns "Microsoft-Windows-WLAN-AutoConfig" event 8001 (connected to a wireless network)
    /// records into WiFiConnectEvent messages.
    /// </summary>
    internal class WiFiConnectHandler : EventLogHandler<WiFiConnectEvent>
    {
        private readonly IDtpLog _log;
        /// <summary>
        /// Per-instance counter behind EventIndex; nothing in this class resets it.
        /// </summary>
        private int _wifiConnectEventIndex = 0;
        private readonly DateTime _collectedFromTime;

        public WiFiConnectHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
        }

        protected override int[] EventId => new[] { 8001 };

        protected override string ProviderName => "Microsoft-Windows-WLAN-AutoConfig";

        protected override string EventLocation => "Microsoft-Windows-WLAN-AutoConfig/Operational";

        public override string EventType => nameof(WiFiConnectEvent);

        /// <summary>
        /// Each read returns the current value and then adds one, so successive reads give 0, 1, 2
        /// and so on, and every read uses up a number.
        /// </summary>
        public override int EventIndex => _wifiConnectEventIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            // ParseEvent reads indexes 1 to 8.
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 8;
        }

        public override WiFiConnectEvent? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                // The null-conditional lets this message be built even when the record itself is
                // null.
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            return new WiFiConnectEvent
            {
                EventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime()),
                OriginalRecordId = eventRecord.RecordId,
                Severity = eventRecord.Level is { } level && SeverityLUT.TryGetValue(level, out var severity) ? severity : default,
                InterfaceDescription = eventRecord.Properties[1]?.Value?.ToString(),
                ConnectionMode = eventRecord.Properties[2]?.Value?.ToString(),
                ProfileName = eventRecord.Properties[3]?.Value?.ToString(),
                Ssid = eventRecord.Properties[4]?.Value?.ToString(),
                BssType = eventRecord.Properties[5]?.Value?.ToString(),
                PhyType = eventRecord.Properties[6]?.Value?.ToString(),
                AuthenticationAlgorithm = eventRecord.Properties[7]?.Value?.ToString(),
                CipherAlgorithm = eventRecord.Properties[8]?.Value?.ToString()
            };
        }
    }
}
