using System.Globalization;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins.EventLog.Utilities
{
    /// <summary>
    /// Keeps UTC times in the persistent store, in the round-trip format.
    /// </summary>
    public class DateTimePersistentStore
    {
        private readonly IDtpLog _log;
        private readonly PersistentStore _store;

        public DateTimePersistentStore(IDtpLog log, PersistentStore store)
        {
            _log = log;
            _store = store;
        }

        /// <summary>
        /// Returns the stored time as UTC, or DateTime.MinValue when the key is unset or unreadable.
        /// </summary>
        public DateTime GetTimeInfo(string key)
        {
            var value = _store.GetValue(key);
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time))
            {
                return DateTime.SpecifyKind(time, DateTimeKind.Utc);
            }

            _log.Trace($"{nameof(GetTimeInfo)}: no time stored under {key}");
            return DateTime.MinValue;
        }

        public void SetTimeInfo(string key, DateTime time)
        {
            _store.SetValue(key, time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
