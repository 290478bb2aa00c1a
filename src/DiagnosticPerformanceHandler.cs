/*
 * Turns Windows Diagnostics-Performance log records into DiagnosticPerformanceEvent messages. The
 * handler gives the inherited query code its ten event IDs, provider name and log channel.
 * ParseEvent then checks each record, picks a filler class by event ID with a fixed description,
 * and returns what that filler builds. Every filler first runs BasicFiller for the time, record
 * ID, event ID, description and severity. It then checks that the record has exactly the property
 * count its layout expects and reads fields by position. A new filler is created for each record,
 * and fillers share only the logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins;

public class DiagnosticPerformanceHandler : EventLogHandler<DiagnosticPerformanceEvent>
{
    private readonly IDtpLog _log;
    /// <summary>
    /// Per-instance counter behind EventIndex; it starts at 0 and is only changed by that getter.
    /// </summary>
    int _diagnosticPerformanceEventIndex = 0;
    /// <summary>
    /// Set once in the constructor and returned unchanged by CollectedFromTime.
    /// </summary>
    private readonly DateTime _collectedFromTime;

    /// <summary>
    /// The base query joins these IDs as EventID=n clauses with "or", and IsValid accepts only
    /// these IDs. Keep the list in step with the switch in ParseEvent, or an accepted record falls
    /// to its default branch and yields null.
    /// </summary>
    protected override int[] EventId
    {
        get
        {
            return
            [
                DiagnosticPerformanceEventId.WindowsStartUp,
                DiagnosticPerformanceEventId.AppSlowDownStartUp,
                DiagnosticPerformanceEventId.DriverSlowDownStartUp,
                DiagnosticPerformanceEventId.ServiceSlowDownStartUp,
                DiagnosticPerformanceEventId.AppMachinePolicySlowDownStartUp,
                DiagnosticPerformanceEventId.AppPolicySlowDownStartUp,
                DiagnosticPerformanceEventId.DeviceInitializationSlowDownStartUp,
                DiagnosticPerformanceEventId.SessionInitializationSlowDownStartUp,
                DiagnosticPerformanceEventId.WindowsShutDown,
                DiagnosticPerformanceEventId.ServiceDelayShutDown
            ];
        }
    }

    /// <summary>
    /// IsValid compares this with == against the record's ProviderName, and the base class splices
    /// it into the XPath select string, so it must match the log's provider text exactly.
    /// </summary>
    protected override string ProviderName => "Microsoft-Windows-Diagnostics-Performance";
    /// <summary>
    /// Log channel that GetLocation returns when no file name is given to the search query.
    /// </summary>
    protected override string EventLocation => "Microsoft-Windows-Diagnostics-Performance/Operational";
    public override string EventType => "DiagnosticPerformanceEvent";

    /// <summary>
    /// Each read returns the current counter and then advances it, so successive reads give 0, 1, 2
    /// and so on. Any read, even one made only for logging, uses up a number.
    /// </summary>
    public override int EventIndex
    {
        get { return _diagnosticPerformanceEventIndex++;}
    }

    public override DateTime CollectedFromTime
    {
        get { return _collectedFromTime; }
    }

    /// <summary>
    /// Event IDs used both in the EventId list and as switch case labels, which is why they are
    /// compile-time constants.
    /// </summary>
    private static class DiagnosticPerformanceEventId
    {
        public const int WindowsStartUp = 100;
        public const int AppSlowDownStartUp = 101;
        public const int DriverSlowDownStartUp = 102;
        public const int ServiceSlowDownStartUp = 103;
        public const int AppMachinePolicySlowDownStartUp = 107;
        public const int AppPolicySlowDownStartUp = 108;
        public const int DeviceInitializationSlowDownStartUp = 109;
        public const int SessionInitializationSlowDownStartUp = 110;
        public const int WindowsShutDown = 200;
        public const int ServiceDelayShutDown = 203;
    }

    public DiagnosticPerformanceHandler(IDtpLog log,
        DateTime collectedFromTime)
    {
        _log = log;
        _collectedFromTime = collectedFromTime;
    }

    /// <summary>
    /// Returns null for a null record, a foreign provider or an ID outside EventId, and logs an
    /// error. The null-conditional eventRecord?.Id keeps that log line from throwing when the
    /// record itself is null.
    /// </summary>
    public override DiagnosticPerformanceEvent ParseEvent(EventRecord eventRecord)
    {
        if (IsValid(eventRecord) is false)
        {
            _log.Error("Failure during the collection of Events from Windows Event Log.").Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
            return null;
        }
        // The filler class is chosen by property layout, not by meaning. For example, 101 and 203
        // both use the 15-property class and read the same positions; only the description
        // differs.
        switch (eventRecord.Id)
        {
            case DiagnosticPerformanceEventId.WindowsStartUp:
                return new EventID_100_Filler("Windows has started up.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.AppSlowDownStartUp:
                return new EventID_101_102_103_109_203_Filler("This application took longer than usual to start up, resulting in a performance degradation in the system startup process.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.DriverSlowDownStartUp:
                return new EventID_101_102_103_109_203_Filler("This driver took longer to initialize, resulting in a performance degradation in the system startup process.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.ServiceSlowDownStartUp:
                return new EventID_101_102_103_109_203_Filler("This startup service took longer than expected to start up, resulting in a performance degradation in the system startup process.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.AppMachinePolicySlowDownStartUp:
                return new EventID_107_108_110_Filler("Application of machine policy caused a slow down in the system start up process", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.AppPolicySlowDownStartUp:
                return new EventID_107_108_110_Filler("The application of user policy caused a slow down in the system startup process.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.DeviceInitializationSlowDownStartUp:
                return new EventID_101_102_103_109_203_Filler("This device took longer to initialize, resulting in a performance degradation in the system start up process.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.SessionInitializationSlowDownStartUp:
                return new EventID_107_108_110_Filler("Session manager initialization caused a slow down in the startup process.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.WindowsShutDown:
                return new EventID_200_Filler("Windows has shutdown.", _log).Filler(eventRecord);
            case DiagnosticPerformanceEventId.ServiceDelayShutDown:
                return new EventID_101_102_103_109_203_Filler("This service caused a delay in the system shutdown process.", _log).Filler(eventRecord);
            // Logs the unmatched ID and returns null instead of throwing, so one unexpected record
            // does not stop collection.
            default:
                _log.Error("Failure during the collection of Events from Windows Event Log.").Debug($"Event ID is not valid for Diagnostic Performance: Item ID => {eventRecord.Id}");
                return null;
        }
    }

    /// <summary>
    /// Builds the fields common to every event. The same logger goes to the DebugExProperty base
    /// and is also kept here, where subclasses can use it.
    /// </summary>
    private class BasicFiller : DebugExProperty
    {
        private readonly string _message;
        protected IDtpLog _log;
        public BasicFiller(string message, IDtpLog log) :base(log)
        {
            _message = message;
            _log = log;
        }

        /// <summary>
        /// A null TimeCreated becomes DateTime.MinValue through GetValueOrDefault. The value is
        /// converted to UTC because the protobuf Timestamp.FromDateTime requires a UTC DateTime.
        /// </summary>
        public virtual DiagnosticPerformanceEvent Filler(EventRecord eventRecord)
        {
            DiagnosticPerformanceEvent result = new()
            {
                EventTime = Timestamp.FromDateTime(eventRecord.TimeCreated.GetValueOrDefault().ToUniversalTime()),
                OriginalRecordId = eventRecord.RecordId,
                EventID = eventRecord.Id,
                EventDescription = _message
            };

            // Level bytes 0 to 5 map through SeverityLUT. A null level, or a byte such as 9 that
            // is not in the table, leaves Severity at its protobuf default.
            if (eventRecord.Level != null)
            {
                if(SeverityLUT.TryGetValue(eventRecord.Level.Value, out var severity))
                {
                    result.Severity = severity;
                }
            }

            // Logs the raw property count before any subclass checks it, so the trace shows the
            // size behind a later mismatch error.
            _log.Trace($"Event ID: {result.EventID}, size of properties : {eventRecord.Properties.Count}");
            _log.Trace($"\t TimeCreated: \t {result.EventTime}");
            _log.Trace($"\t Message: \t {result.EventDescription}");

            return result;
        }

        /// <summary>
        /// Copies the input to the output and reports whether it is non-null. An empty string
        /// counts as a value and goes on to the Convert calls.
        /// </summary>
        protected static bool HasValue<T>(T input, out T output)
        {
            output = input;
            return !Equals(output, null);
        }
    }
    

    /// <summary>
    /// Layout for event 100. It needs exactly 44 properties and reads only positions 1, 5 and 25.
    /// </summary>
    private sealed class EventID_100_Filler : BasicFiller
    {
        private const int EventPropertySize = 44;
        public EventID_100_Filler(string message, IDtpLog log) : base(message,log) {}

        public override DiagnosticPerformanceEvent Filler(EventRecord eventRecord)
        {
            var result = base.Filler(eventRecord);
            // On a count mismatch the error is logged, but the base result is still returned. The
            // caller gets an event without start time, duration or degradation flag rather than
            // null.
            if (eventRecord.Properties.Count != EventPropertySize)
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.").Debug(
                    $"The size of properties of Event Record is not as expected({EventPropertySize}): actual{eventRecord.Properties.Count}");
                return result;
            }

            // Convert.ToDateTime parses with the current culture and throws FormatException on
            // text it cannot read; nothing in this method catches it.
            if (HasValue(eventRecord.Properties[1]?.Value?.ToString(), out var startTime))
            {
                result.StartTime = Timestamp.FromDateTime(Convert.ToDateTime(startTime).ToUniversalTime());
            }

            if (HasValue(eventRecord.Properties[5]?.Value?.ToString(), out var durationInMs))
            {
                // Convert.ToUInt64 throws on text that is not a non-negative integer. For example,
                // "1500" gives 1500, while "-5" or "" throws.
                result.DurationInMs = Convert.ToUInt64(durationInMs);
            }

            if (HasValue(eventRecord.Properties[25]?.Value?.ToString(), out var degradation))
            {
                // The comparison ignores case, so "true" and "TRUE" set the flag and any other
                // text leaves it false.
                result.IsDegradation = degradation.Equals("True", StringComparison.OrdinalIgnoreCase);
            }
            
            // Logged after parsing; any field left unset prints as its default.
            _log.Debug($"\t IncidentTime: \t {result.StartTime}");
            _log.Debug($"\t DurationInMs: \t {result.DurationInMs}");
            _log.Debug($"\t IsDegradation: \t {result.IsDegradation}");


            return result;
        }
    }

    /// <summary>
    /// Five-property layout for 107, 108 and 110: start time at 0, name at 2, total time at 3 and
    /// degradation time at 4. Position 1 is not read.
    /// </summary>
    private sealed class EventID_107_108_110_Filler : BasicFiller
    {
        private readonly int EventPropertySize = 5;
        public EventID_107_108_110_Filler(string message, IDtpLog log) : base(message, log){}

        public override DiagnosticPerformanceEvent Filler(EventRecord eventRecord)
        {
            var result = base.Filler(eventRecord);

            // Same rule as the other layouts: a wrong count still returns the base fields, not
            // null.
            if (eventRecord.Properties.Count != EventPropertySize)
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.").Debug(
                    $"The size of properties of Event Record is not as expected({EventPropertySize}): actual{eventRecord.Properties.Count}");
                return result;
            }
                

            if (HasValue(eventRecord.Properties[0]?.Value?.ToString(), out var startTime))
            {
                result.StartTime = Timestamp.FromDateTime(Convert.ToDateTime(startTime).ToUniversalTime());
            }

            // Unlike the numeric fields, the name is copied from the property text with no
            // HasValue check.
            result.DiagnosticsName = eventRecord.Properties[2]?.Value?.ToString();

            if (HasValue(eventRecord.Properties[3]?.Value?.ToString(), out var totalTimeInMs))
            {
                result.TotalTimeInMs = Convert.ToUInt64(totalTimeInMs);
            }

            if (HasValue(eventRecord.Properties[4]?.Value?.ToString(), out var degradationTimeInMs))
            {
                result.DegradationTimeInMs = Convert.ToUInt64(degradationTimeInMs);
            }
            
            _log.Debug($"\t IncidentTime: \t {result.StartTime}");
            _log.Debug($"\t Name: \t {result.DiagnosticsName}");
            _log.Debug($"\t TotalTimeInMs: \t {result.TotalTimeInMs}");
            _log.Debug($"\t DegradationTimeInMs: \t {result.DegradationTimeInMs}");

            return result;
        }
    }

    /// <summary>
    /// Fifteen-property layout shared by 101, 102, 103, 109 and 203. It reads start time at 0,
    /// name, friendly name and version at 2, 4 and 6, and the two times at 7 and 8.
    /// </summary>
    private sealed class EventID_101_102_103_109_203_Filler : BasicFiller
    {
        private readonly int EventPropertySize = 15;
        public EventID_101_102_103_109_203_Filler(string message,  IDtpLog log) : base(message, log) { }

        public override DiagnosticPerformanceEvent Filler(EventRecord eventRecord)
        {
            var result = base.Filler(eventRecord);
            if(eventRecord.Properties.Count !=EventPropertySize)
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.").Debug(
                    $"The size of properties of Event Record is not as expected({EventPropertySize}): actual{eventRecord.Properties.Count}");
                return result;
            }

            if (HasValue(eventRecord.Properties[0]?.Value?.ToString(), out var startTime))
            {
                result.StartTime = Timestamp.FromDateTime(Convert.ToDateTime(startTime).ToUniversalTime());
            }

            // These three text fields are copied directly, without the HasValue check used for the
            // numbers.
            result.DiagnosticsName = eventRecord.Properties[2]?.Value?.ToString();
            result.DiagnosticsFriendlyName = eventRecord.Properties[4]?.Value?.ToString();
            result.DiagnosticsVersion = eventRecord.Properties[6]?.Value?.ToString();
            // For example, text "2300" at position 7 becomes TotalTimeInMs 2300. Empty text passes
            // HasValue but makes Convert.ToUInt64 throw.
            if (HasValue(eventRecord.Properties[7]?.Value?.ToString(), out var totalTimeInMs))
            {
                result.TotalTimeInMs = Convert.ToUInt64(totalTimeInMs);
            }
            
            if (HasValue(eventRecord.Properties[8]?.Value?.ToString(), out var degradationTimeInMs))
            {
                result.DegradationTimeInMs = Convert.ToUInt64(degradationTimeInMs);
            }

            _log.Debug($"\t IncidentTime: \t {result.StartTime}");
            _log.Debug($"\t Name: \t {result.DiagnosticsName}");
            _log.Debug($"\t FriendlyName: \t {result.DiagnosticsFriendlyName}");
            _log.Debug($"\t Version: \t {result.DiagnosticsVersion}");
            _log.Debug($"\t TotalTimeInMs: \t {result.TotalTimeInMs}");
            _log.Debug($"\t DegradationTimeInMs: \t {result.DegradationTimeInMs}");

            return result;
        }
    }

    /// <summary>
    /// Seventeen-property layout for event 200: start time at 1, duration at 3 and degradation flag
    /// at 15.
    /// </summary>
    private sealed class EventID_200_Filler : BasicFiller
    {
        private readonly int EventPropertySize = 17;
        public EventID_200_Filler(string message, IDtpLog log) : base(message,log) { }

        public override DiagnosticPerformanceEvent Filler(EventRecord eventRecord)
        {
            var result = base.Filler(eventRecord);
            if(eventRecord.Properties.Count != EventPropertySize)
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.").Debug(
                    $"The size of properties of Event Record is not as expected({EventPropertySize}): actual{eventRecord.Properties.Count}");
                return result;
            }

            // The start time here sits at position 1, as in the 100 layout, not at position 0 as
            // in the other layouts.
            if (HasValue(eventRecord.Properties[1]?.Value?.ToString(), out var startTime))
            {
                result.StartTime = Timestamp.FromDateTime(Convert.ToDateTime(startTime).ToUniversalTime());
            }

            if (HasValue(eventRecord.Properties[3]?.Value?.ToString(), out var durationInMs))
            {
                result.DurationInMs = Convert.ToUInt64(durationInMs);
            }

            if (HasValue(eventRecord.Properties[15]?.Value?.ToString(), out var degradation))
            {
                // string.Equals with no comparison argument is ordinal and case-sensitive, so only
                // exactly "True" sets the flag. This differs from the 100 layout, where "true"
                // also counts.
                result.IsDegradation = degradation.Equals("True");
            }
            
            _log.Debug($"\t IncidentTime: \t {result.StartTime}");
            _log.Debug($"\t DurationInMs: \t {result.DurationInMs}");
            _log.Debug($"\t IsDegradation: \t {result.IsDegradation}");


            return result;
        }
    }
}
