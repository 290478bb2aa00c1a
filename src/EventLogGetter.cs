/*
 * Collects parsed event log items for one handler at a time. EventLogGetterCreator hands out a
 * fresh EventLogGetter that uses the shared log. GetEventLog builds the handler's query from its
 * CollectedFromTime, reads records until the reader returns null and lets the handler parse each
 * one. Kept items get ids made from EventType and EventIndex. The getter owns its reader and
 * releases it in Dispose.
 */
using Torritix.TechHub.Datatypes;
using DCF.Common.Logging;
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Plugins.EventLog.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf;

namespace Torritix.TechHub.Plugins
{
    internal class EventLogGetterCreator:IEventLogGetterCreator
    {
        private readonly IDtpLog _dtpLog;

        public EventLogGetterCreator(IDtpLog dtpLog)
        {
            _dtpLog = dtpLog;
        }

        public EventLogGetter Create()
        {
            return new EventLogGetter(_dtpLog);
        }
    }

    public class EventLogGetter: DebugExProperty,IDisposable
    {
        private readonly IEventReader _eventReader;
        private readonly IDtpLog _log;

        public EventLogGetter(IDtpLog log) : base(log)
        {
            _log = log;
            _eventReader = new EventReader(_log);
        }

        public List<KeyValuePair<ItemId, (T Item, DateTimeOffset TransactionDate)>> GetEventLog<T>(EventLogHandler<T> handler) where T : class, IMessage<T>
        {
            // Taken once, so every item from this call carries the same transaction date;
            // collectedToTime only appears in the trace.
            var transactionDatetime = DateTimeOffset.UtcNow;
            var collectedToTime = DateTime.UtcNow;
            var collectedFromTime = handler.CollectedFromTime;
            _log.Trace($"collects data for \"{handler.EventType}\" from {collectedFromTime} to {collectedToTime}");
            var items = new List<KeyValuePair<ItemId, (T,DateTimeOffset)>>();
            EventRecord? eventRecord = _eventReader.AddQuery(handler.GetSearchQuery(collectedFromTime))
                .ReadEvent();
            // Null ends the loop both at the end of the results and after a read error, since
            // EventReader logs read errors and returns null.
            while (eventRecord != null)
            {
                T? item = null;
                try
                {
                    item = handler.ParseEvent(eventRecord);
                }
                catch(Exception e)
                {
                    // A throwing parse is logged and its record skipped, and collection continues
                    // with the next record.
                    _log.Error("Failure during the collection of Events from Windows Event Log.")
                        .Debug("Exception thrown when parsing eventRecord: " + e.Message);
                }

                // EventIndex is read here only for kept items, so skipped records consume no index
                // in ids such as ApplicationHangEvent_0.
                if ( item != null )
                {
                    items.Add(new KeyValuePair<ItemId, (T,DateTimeOffset)>(new ItemId($"{handler.EventType}_{handler.EventIndex}"), (item, transactionDatetime)));
                }

                // Each record is disposed once parsed, before the next one is read.
                eventRecord.Dispose();
                eventRecord = _eventReader.ReadEvent();
            }

            // The handler receives the list by ref before it is returned.
            handler.SummarizeResult(ref items);
            return items;
        }

        public void Dispose()
        {
            if (_eventReader is IDisposable disposable) disposable.Dispose();
        }
    }
}
