/*
 * Wraps an EventLogReader behind IEventReader. AddQuery starts a new query, disposing any earlier
 * reader, and ReadEvent yields records from the current one. _disposeSync serialises the release
 * of the reader between AddQuery and Dispose.
 */
using DCF.Common.Logging;
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins
{
    public class EventReader: DebugExProperty, IEventReader, IDisposable
    {
        private EventLogReader? _reader;
        private readonly IDtpLog _log;

        private readonly object _disposeSync = new object();
        public EventReader(IDtpLog log) : base(log)
        {
            // A null log throws ArgumentException naming log.
            _log = log ?? throw new ArgumentException("log");
        }

        public IEventReader AddQuery(EventLogQuery query)
        {
            lock ( _disposeSync )
            {
                if ( _reader != null )
                {
                    _reader.Dispose( );
                    _reader = null;
                }
            }
            _reader = new EventLogReader(query);
            // Returns itself, so a query and its first ReadEvent can be chained.
            return this;
        }

        public EventRecord? ReadEvent()
        {
            try
            {
                // Returns null when no query has been added, when the results are exhausted, or
                // when reading throws, which is logged.
                return _reader?.ReadEvent( );
            }
            catch(Exception e)
            {
                _log.Error("Failure during the collection of Events from Windows Event Log.")
                    .Debug(e, nameof(ReadEvent));
                return null;
            }
        }

        public void Dispose()
        {
            lock ( _disposeSync )
            {
                // Repeated calls do nothing more: after the first, _reader is null and this
                // returns early.
                if ( _reader == null ) return;

                _reader.Dispose( );
                _reader = null;
            }
        }
    }
}
