/*
 * Turns Windows Application log records of event 1000 from the "Application Error" provider into
 * ApplicationCrashEvent messages. The base handler's query selects records by EventId,
 * ProviderName and EventLocation from CollectedFromTime onward. The getter then calls ParseEvent
 * on each record and reads EventIndex for each result it keeps. ParseEvent reads fixed property
 * positions 0 to 14, so IsValid must pass first. It then adds version data and a base64 icon read
 * from the faulting files as they exist on disk at collection time.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.EventLog.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    internal class ApplicationCrashHandler: EventLogHandler<ApplicationCrashEvent>
    {
        private readonly IDtpLog _log;
        /// <summary>
        /// Post-incremented by EventIndex, so the numbering starts at 0 and grows by one per read
        /// for the life of this handler.
        /// </summary>
        private int _applicationCrashEventIndex = 0;
        /// <summary>
        /// Lower bound of the event query, fixed at construction, so every GetEventLog call with
        /// this handler starts from the same time.
        /// </summary>
        private readonly DateTime _collectedFromTime;
        public ApplicationCrashHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _log = log;
            _collectedFromTime = collectedFromTime;
        }
        protected override int[] EventId
        {
            get
            {
                return new[]{1000};
            }
        }
        protected override string ProviderName
        {
            get
            {
                return "Application Error";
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
                return nameof(ApplicationCrashEvent);
            }
        }

        /// <summary>
        /// Reading this property has a side effect: it returns the current value and then adds one,
        /// so the first read gives 0 and the next gives 1. The getter reads it once per kept item
        /// to build ids such as ApplicationCrashEvent_0.
        /// </summary>
        public override int EventIndex => _applicationCrashEventIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        protected static string BadModuleInfo
        {
            get
            {
                return "bad_module_info";
            }
        }

        /// <summary>
        /// The count check guards every fixed index ParseEvent reads, the highest being 14; a
        /// record with 14 or fewer properties is rejected.
        /// </summary>
        public override bool IsValid(EventRecord eventRecord)
        {
            //"eventRecord.Properties[0]?.Value?.ToString() != bad_module_info" is for windows server os case when module is bad module
            return base.IsValid(eventRecord) && eventRecord.Properties.Count>14 && eventRecord.Properties[0]?.Value?.ToString() != BadModuleInfo;
        }

        public override ApplicationCrashEvent? ParseEvent(EventRecord eventRecord)
        {
            // Gives strings and null back unchanged; any other value is converted to a 64-bit
            // integer and written as lowercase hex with no prefix, so the integer 4660 becomes
            // "1234".
            string? ToHex(object? input)
            {
                if (input is string || input == null)
                    return (string?)input;

                return Convert.ToString(Convert.ToInt64(input), 16);
            };

            // An invalid record is logged and yields null, which the getter drops.
            if (!IsValid(eventRecord))
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug($"eventRecord is not valid, id : {eventRecord?.Id}");
                return null;
            }
            _log.Trace($"Get properties for {this} => {eventRecord.Properties.Count}");
            // A missing creation time falls back to DateTime.MinValue through GetValueOrDefault.
            var localDateTime = eventRecord.TimeCreated.GetValueOrDefault();

            // The bias follows UTC = local + bias: at a UTC+2 offset GetUtcOffset gives 120
            // minutes and the bias is -120. Properties 2 and 5 are parsed as hex and converted
            // with UnixTimestampToUtcDateTime; text that does not parse leaves those fields null.
            // Property 9 goes through ToHex and is parsed back as hex, so numeric and hex-string
            // values give the same count, read as a FILETIME. If that parse fails the count 0 is
            // used, giving the FILETIME epoch rather than null.
            ApplicationCrashEvent result = new ApplicationCrashEvent
            {
                EventTime = Timestamp.FromDateTime(localDateTime.ToUniversalTime()),
                EventTimeBiasInMin = -1 * Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(localDateTime).TotalMinutes),
                OriginalRecordId = eventRecord.RecordId,
                Name = eventRecord.Properties[0]?.Value?.ToString(),
                AppVersion = eventRecord.Properties[1]?.Value?.ToString(),
                AppTimeStamp = ulong.TryParse(eventRecord.Properties[2]?.Value?.ToString(), NumberStyles.HexNumber,null, out var appTimeStamp) ? Timestamp.FromDateTime(appTimeStamp.UnixTimestampToUtcDateTime()) : null,
                ModuleName = eventRecord.Properties[3]?.Value?.ToString(),
                ModuleVersion = eventRecord.Properties[4]?.Value?.ToString(),
                ModuleTimeStamp = ulong.TryParse(eventRecord.Properties[5]?.Value?.ToString(), NumberStyles.HexNumber,null, out var moduleTimeStamp) ? Timestamp.FromDateTime(moduleTimeStamp.UnixTimestampToUtcDateTime()) : null,
                ProcessId = ToHex(eventRecord.Properties[8]?.Value),
                ReportId = eventRecord.Properties[12]?.Value?.ToString(),
                PackageName = eventRecord.Properties[13]?.Value?.ToString(),
                PackageAppId = eventRecord.Properties[14]?.Value?.ToString(),
                AppStartTimeStamp = Timestamp.FromDateTime(DateTime.FromFileTimeUtc((long.TryParse(ToHex(eventRecord.Properties[9]?.Value), NumberStyles.HexNumber, null, out var eventTimeStamp) ? eventTimeStamp : 0)).ToUniversalTime())
            };

            // Levels missing from SeverityLUT leave Severity at its default.
            if (eventRecord.Level != null)
            {
                if (SeverityLUT.TryGetValue(eventRecord.Level.Value, out var value))
                {
                    result.Severity = value;
                }
            }

            // Property 6 is parsed as bare hex digits, so "c0000005" becomes 3221225477. Text that
            // is not hex makes uint.Parse throw, which leaves this method; the getter catches and
            // logs it and drops the record.
            var strExceptionCode = eventRecord.Properties[6]?.Value?.ToString();
            if (!string.IsNullOrWhiteSpace(strExceptionCode))
            {
                result.ExceptionCode = uint.Parse(strExceptionCode, NumberStyles.AllowHexSpecifier);
                result.ExceptionString = NtStatusCodes.GetErrorString(result.ExceptionCode.Value);
            }

            // The offset is kept as the raw text of property 7; blank text leaves FaultOffset
            // unset.
            var strFaultOffset = eventRecord.Properties[7]?.Value?.ToString();
            if (!string.IsNullOrWhiteSpace(strFaultOffset))
                result.FaultOffset = strFaultOffset;

            // Property 10 is used as a file path, so the icon and version fields come from
            // whatever file is at that path now. GetIcon handles its own failures, so it runs
            // outside the try. File errors below are logged and leave the version fields unset,
            // while the rest of the result is kept.
            var faultingApplicationName = eventRecord.Properties[10]?.Value?.ToString();
            if(!string.IsNullOrWhiteSpace(faultingApplicationName))
            {
                result.FaultingProcessName = faultingApplicationName;
                result.Base64Icon = GetIcon(faultingApplicationName, _log);
                try
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(faultingApplicationName);
                    result.FaultingProcessVersion = fileVersionInfo.FileVersion;
                    result.FaultingProcessDescription = fileVersionInfo.FileDescription;
                    result.FaultingProcessProductName = fileVersionInfo.ProductName;

                    // A non-empty error string from the helper is only logged; the returned
                    // version is stored either way.
                    var (productVersion, error) = FileVersionInfoHelper.GetProductVersion(faultingApplicationName);
                    result.FaultingProcessProductVersion = productVersion;
                    if (!String.IsNullOrEmpty(error))
                    {
                        _log.Error("Failure during the collection of Events from Windows Event Log.")
                            .Debug("ParseEvent: " + error);
                    }
                }
                catch(FileNotFoundException e)
                {
                    _log.Error("Failure during the collection of Events from Windows Event Log.")
                        .Debug(e, "Unable to locate file info for \""+ faultingApplicationName + "\"");
                }
                catch (Exception e)
                {
                    _log.Error("Failure during the collection of Events from Windows Event Log.")
                        .Debug(e, "While obtaining file info for \"" + faultingApplicationName + "\"");
                }
            }

            // Property 11 gets the same enrichment as the application path. The name is assigned
            // before any file access can throw, so it is set even when version lookup fails.
            var faultingModuleName = eventRecord.Properties[11]?.Value?.ToString();
            if (!string.IsNullOrWhiteSpace(faultingModuleName))
            {
                try
                {
                    result.FaultingModuleName = faultingModuleName;
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(faultingModuleName);
                    result.FaultingModuleVersion = fileVersionInfo.FileVersion;
                    result.FaultingModuleDescription = fileVersionInfo.FileDescription;
                    result.FaultingModuleProductName = fileVersionInfo.ProductName;

                    var (productVersion, error) = FileVersionInfoHelper.GetProductVersion(faultingModuleName);
                    result.FaultingModuleProductVersion = productVersion;
                    if (!String.IsNullOrEmpty(error))
                    {
                        _log.Error("Failure during the collection of Events from Windows Event Log.")
                            .Debug("ParseEvent: " + error);
                    }
                }
                catch (FileNotFoundException e)
                {
                    _log.Error("Failure during the collection of Events from Windows Event Log.")
                        .Debug(e, "Unable to locate file info for \""+ faultingModuleName + "\"");
                }
                catch (Exception e)
                {
                    _log.Error("Failure during the collection of Events from Windows Event Log.")
                        .Debug(e, "While obtaining file info for \"" + faultingModuleName + "\"");
                }
            }

            return result;
        }
        /// <summary>
        /// Returns the associated icon of filename as base64 text. It returns null when no icon is
        /// found, when saving produces zero bytes, or when extraction throws; each failure is
        /// logged rather than thrown.
        /// </summary>
        public string? GetIcon(string filename, IDtpLog log)
        {
            try
            {
                using Icon? icon = Icon.ExtractAssociatedIcon(filename);
                if (icon == null)
                {
                    _log.Warning("Icon.ExtractAssociatedIcon returns null result for extracting " + filename);
                    return null;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    //https://stackoverflow.com/questions/728546/how-do-i-export-a-high-resolution-icon-c-sharp
                    //We need to save the icon as a stream
                    //Turning it into a byte array
                    //And finally encode it into base64 format so that it can be sent through a api
                    icon.Save(ms);
                    var byteArray = ms.ToArray();
                    // An empty save result counts as no icon rather than being encoded as an empty
                    // string.
                    if (byteArray.Length == 0)
                    {
                        _log.Warning("byteArray contains empty value after saving icon from " + filename);
                        return null;
                    }
                    return Convert.ToBase64String(byteArray);
                };
            }
            catch (ArgumentException e)
            {
                // ArgumentException gets its own message; any other exception falls to the general
                // handler below, and both paths end in the null return.
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug(e, "Unable to collect icon for \"" + filename + "\"");
            }
            catch (Exception e)
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug(e, " while obtaining icon info for \"" + filename + "\"");
            }
            return null;
        }

    }
}
