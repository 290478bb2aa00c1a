/*
 * Turns Application log records of event 1002 from the "Application Hang" provider into
 * ApplicationHangEvent messages. The base class builds the query from EventId, ProviderName and
 * EventLocation, and the getter calls ParseEvent per record and reads EventIndex for each kept
 * result. ParseEvent reads properties 0 to 8 by position and adds version details of the hung
 * executable, read from disk at collection time.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    internal class ApplicationHangHandler:EventLogHandler<ApplicationHangEvent>
    {
        private readonly IDtpLog _log;
        /// <summary>
        /// Post-incremented by EventIndex, so ids for this handler start at 0.
        /// </summary>
        private int _applicationHangEventIndex = 0;
        private readonly DateTime _collectedFromTime;

        public ApplicationHangHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
        }

        protected override int[] EventId
        {
            get
            {
                return new[]{1002};
            }
        }

        protected override string ProviderName
        {
            get
            {
                return "Application Hang";
            }
        }

        protected override string EventLocation
        {
            get
            {
                return "Application";
            }
        }

        public override string EventType
        {
            get
            {
                return nameof(ApplicationHangEvent);
            }
        }

        public override int EventIndex => _applicationHangEventIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        /// <summary>
        /// A count above 8 guarantees that every index ParseEvent reads, up to 8, exists.
        /// </summary>
        public override bool IsValid(EventRecord eventRecord)
        {
            return base.IsValid(eventRecord) && eventRecord.Properties.Count > 8;
        }

        public override ApplicationHangEvent? ParseEvent(EventRecord eventRecord)
        {
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }
            _log.Trace($"Get properties for {this} => {eventRecord.Properties.Count}");
            // Property 5 is the path of the hung executable; version data comes from whatever file
            // is at that path when this runs.
            var faultingApplicationPath = eventRecord.Properties[5]?.Value?.ToString();
            FileVersionInfo? fileVersionInfo = null;
            // A blank path or a failed read leaves fileVersionInfo null, so the three version
            // fields below stay null while the event is still produced.
            try
            {
                if (!string.IsNullOrWhiteSpace(faultingApplicationPath))
                {
                    fileVersionInfo = FileVersionInfo.GetVersionInfo(faultingApplicationPath);
                }
            }
            catch(Exception e)
            {
                _log.Error("failed to read file version of the faulting application")
                    .Debug(e);
            }

            // Called even when the path is blank or the read above failed; its error is only
            // logged, and productVersion is stored as returned.
            var (productVersion, error) = FileVersionInfoHelper.GetProductVersion(faultingApplicationPath);
            if (!String.IsNullOrEmpty(error))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug("ParseEvent: " + error);
            }

            // Unlike the crash handler, ProcessId and TerminationTime keep the raw property text
            // and no time-zone bias is set. StartTime parses property 3 as hex, casts it to long
            // and reads it as a FILETIME; text that does not parse leaves StartTime null.
            ApplicationHangEvent result = new ApplicationHangEvent
            {
                EventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime()),
                OriginalRecordId = eventRecord.RecordId,
                Name = eventRecord.Properties[0]?.Value?.ToString(),
                AppVersion = eventRecord.Properties[1]?.Value?.ToString(),
                ProcessId = eventRecord.Properties[2]?.Value?.ToString(),
                StartTime = ulong.TryParse(eventRecord.Properties[3]?.Value?.ToString(), NumberStyles.HexNumber,null, out var time) ? Timestamp.FromDateTime(DateTime.FromFileTimeUtc((long)time)) : null,
                TerminationTime = eventRecord.Properties[4]?.Value?.ToString(),
                ApplicationPath = faultingApplicationPath,
                ReportId = eventRecord.Properties[6]?.Value?.ToString(),
                FaultingPackageName = eventRecord.Properties[7]?.Value?.ToString(),
                FaultingPackageRelativeId = eventRecord.Properties[8]?.Value?.ToString(),
                FaultingProcessVersion = fileVersionInfo?.FileVersion,
                FaultingProcessDescription = fileVersionInfo?.FileDescription,
                FaultingProcessProductName = fileVersionInfo?.ProductName,
                FaultingProcessProductVersion = productVersion
            };

            // Severity is set only for levels found in SeverityLUT.
            if (eventRecord.Level.HasValue)
            {
                if (SeverityLUT.TryGetValue(eventRecord.Level.Value, out var value))
                {
                    result.Severity = value;
                }
            }

            return result;
        }
    }
}
