using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf;
namespace Torritix.TechHub.Plugins;

/// <summary>
/// Base class for other event log handlers.  It implements the search query so the
/// other EventHandlers only need defined which EventIDs to search for and how to 
/// parse the specific event fields and convert them to a protobuf object.
/// </summary>
public abstract class EventLogHandler<T> where T : class, IMessage<T>
{
    /// <summary>
    /// Parses the Event Record into a protobuf object for this Event Log Handler
    /// </summary>
    /// <param name="eventRecord">eventRecord</param>
    public abstract T ParseEvent(EventRecord eventRecord);

    /// <summary>
    /// Default representation of a windows Event Log query
    /// </summary>
    protected virtual string SelectString
    {
        // Placeholders: {0} path, {1} event ID clause, {2} extended query.
        get
        {
            return "<Select Path=\"{0}\">*[System[Provider[@Name='" + ProviderName + "'] and {1}]]{2}</Select>";
        }
    }

    protected virtual string HighWaterMarkSelectString
    {
        get
        {
            // Limits results to events created between the high-water mark and now. &lt; and &gt;
            // are XML escapes because the string is embedded in the XML query. Placeholders: {0}
            // path, {1} age in milliseconds, {2} event IDs, {3} extended query.
            return "<Select Path=\"{0}\">*[System[Provider[@Name='" + ProviderName + "'] and TimeCreated[timediff(@SystemTime)&lt;={1}] and TimeCreated[timediff(@SystemTime)&gt;= 0] and {2}]]{3}</Select>";
        }
    }

    /// <summary>
    /// Event ID value to do the search method
    /// </summary>
    protected virtual int[] EventId { get; } = new int[1];

    /// <summary>
    /// Source of the Event
    /// </summary>
    protected virtual string ProviderName { get; } = string.Empty;

    /// <summary>
    /// Event log path
    /// </summary>
    protected virtual string EventLocation { get; } = string.Empty;

    /// <summary>
    /// Extended Query String for the query
    /// </summary>
    protected virtual string EventExtendedQueryString { get; } = null;

    /// <summary>
    /// Subclass provided by event type name 
    /// </summary>
    public virtual string EventType { get; } = string.Empty;

    /// <summary>
    /// used to compute the event index by Event type
    /// </summary>
    public virtual int EventIndex { get; }
    public virtual DateTime CollectedFromTime {get;}

    /// <summary>
    /// To set Event Log Location
    /// </summary>
    protected string GetLocation(string filename)
    {
        // A null filename means the live channel. Any other value is treated as a file path.
        return filename == null ? EventLocation : "file://" + filename;
    }

    /// <summary>
    /// To set extended query string
    /// </summary>
    protected string GetExtendedQueryString()
    {

        if (!string.IsNullOrEmpty(EventExtendedQueryString))
            return EventExtendedQueryString;
        else
            return string.Empty;
    }

    /// <summary>
    /// Keys are the standard event level byte values, 0–5.
    /// </summary>
    public static readonly IReadOnlyDictionary<byte, EventSeverityLevel> SeverityLUT = new Dictionary<byte, EventSeverityLevel>{
        {0, EventSeverityLevel.SeverityLogAlways}, //LogAlways
        {1, EventSeverityLevel.SeverityCritical}, //Critical
        {2, EventSeverityLevel.SeverityError}, //Error
        {3, EventSeverityLevel.SeverityWarning}, //Warn
        {4, EventSeverityLevel.SeverityInformational}, //Informational
        {5, EventSeverityLevel.SeverityVerbose} // Verbose
    };

    /// <summary>
    /// Constructor
    /// </summary>
    protected EventLogHandler()
    {
    }

    /// <summary>
    /// Returns an object representing the query parameters.
    /// </summary>
    /// <param name="filename">Used for testing a perticular event log file.  Ex: file:///Users/user/Windows_Event_Logs/System.evtx</param>
    public EventLogQuery GetSearchQuery(DateTime? highWaterMark = null, string filename = null)
    {
        // Discussion: This may cause a race condition on more than one invocation of this routine
        // if it occurs in between the TimeSpan calculation.
        string xmlquery = "<QueryList><Query Id=\"0\" Path=\"" + GetLocation(filename) + "\">" + GetSearchString(highWaterMark, filename) + "</Query></QueryList>";


        // The first argument is only the default path. The Path attributes inside the XML query
        // name the channel actually read.
        if (filename != null)
        {
            return new EventLogQuery(filename, PathType.FilePath, xmlquery);
        }
        else
            return new EventLogQuery("System", PathType.LogName, xmlquery);
    }

    public string GetSearchString(DateTime? highWaterMark, string filename)
    {
        // Example: IDs {100, 200} give "EventID=100 or EventID=200". An empty array gives an empty
        // clause, which makes the XPath invalid.
        string EventIdStr = string.Join(" or ", EventId.Select(x => string.Format("EventID={0}", x)));

        if (highWaterMark == null)
            return string.Format(SelectString, GetLocation(filename), EventIdStr, GetExtendedQueryString());

        // The window is relative to the moment the query is built. Example: a mark 90 seconds ago
        // gives 90000, and events newer than build time can still fall inside it while the query
        // runs.
        TimeSpan late = DateTime.UtcNow - highWaterMark.Value;

        // Invariant culture keeps the decimal separator a period in the XPath.
        return string.Format(HighWaterMarkSelectString, GetLocation(filename), late.TotalMilliseconds.ToString(CultureInfo.InvariantCulture), EventIdStr, GetExtendedQueryString());
    }

    /// <summary>
    /// Searches for valid eventrecord
    /// </summary>
    public virtual bool IsValid(EventRecord eventRecord)
    {
        // Checks both ID and provider, because the query matches by ID and a file-based source may
        // contain other providers' events.
        return (eventRecord != null) && Array.Exists(EventId, x => x == eventRecord.Id) && eventRecord.ProviderName == ProviderName;
    }

    public virtual void SummarizeResult(ref List<KeyValuePair<ItemId, (T, DateTimeOffset)>> result)
    {
        return;
    }

}
