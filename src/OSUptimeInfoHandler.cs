using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.EventLog.Utilities;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Reads the "Microsoft-Windows-Security-Auditing" event 4688 (a process was created) records of
    /// the Security log: each says the operating system was running at its time. The records of one
    /// run are summarized into a single OperatingSystemUptimeInfo.
    /// </summary>
    internal class OSUptimeInfoHandler : EventLogHandler<OperatingSystemUptimeInfo>
    {
        private readonly IDtpLog _log;
        private int _osUptimeInfoIndex = 0;

        /// <summary>
        /// Set by the collector before each run.
        /// </summary>
        internal DateTime _collectedFromTime;

        public OSUptimeInfoHandler(IDtpLog log, DateTimePersistentStore dateTimePersistentStore, AutoResetEvent signal, CancellationToken cancellationToken)
        {
            _log = log;
        }

        protected override int[] EventId => new[] { 4688 };

        protected override string ProviderName => "Microsoft-Windows-Security-Auditing";

        protected override string EventLocation => "Security";

        public override string EventType => nameof(OperatingSystemUptimeInfo);

        public override int EventIndex => _osUptimeInfoIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override OperatingSystemUptimeInfo? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }

            return new OperatingSystemUptimeInfo
            {
                LastActiveTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime())
            };
        }

        /// <summary>
        /// Replaces the records of a run with one item under the id the collector serves, on every
        /// run: the boot time, the newest record's time, the uptime between them and the count.
        /// </summary>
        public override void SummarizeResult(ref List<KeyValuePair<ItemId, (OperatingSystemUptimeInfo, DateTimeOffset)>> result)
        {
            if (result.Count == 0)
            {
                return;
            }

            var bootTime = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
            var lastActiveTime = result.Max(item => item.Value.Item1.LastActiveTime.ToDateTime());
            var summary = new OperatingSystemUptimeInfo
            {
                BootTime = Timestamp.FromDateTime(bootTime),
                LastActiveTime = Timestamp.FromDateTime(lastActiveTime),
                UptimeInSeconds = (ulong)(lastActiveTime - bootTime).TotalSeconds,
                ProcessCreationCount = (uint)result.Count
            };
            result = [new(new ItemId($"{EventType}_0"), (summary, result[0].Value.Item2))];
        }
    }
}
