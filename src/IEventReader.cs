using System.Diagnostics.Eventing.Reader;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Reads the records of one event log query at a time.
    /// </summary>
    public interface IEventReader
    {
        IEventReader AddQuery(EventLogQuery query);

        EventRecord? ReadEvent();
    }
}
