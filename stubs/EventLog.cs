// Stand-in for Windows' event log reader. A channel is the file "<channel, '/' as '%4'>.xml" in the
// folder EVENTLOG_DIR, holding <Event> elements as "wevtutil qe <channel> /f:xml" prints them. The
// query's own QueryList decides which events are read, evaluated with System.Xml.XPath.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2,
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string Query { get; }
    }

    public class EventLogNotFoundException(string message) : Exception(message);

    public class EventProperty(object value)
    {
        public object Value { get; } = value;
    }

    public class EventRecord : IDisposable
    {
        private readonly string _description;

        internal EventRecord(XElement e)
        {
            var system = e.Element("System");
            Id = (int)system.Element("EventID");
            ProviderName = (string)system.Element("Provider")?.Attribute("Name");
            Level = (byte?)(int?)system.Element("Level");
            RecordId = (long?)system.Element("EventRecordID");
            TimeCreated = EventLogReader.ParseTime((string)system.Element("TimeCreated")?.Attribute("SystemTime"))?.ToLocalTime();
            _description = (string)e.Element("RenderingInfo")?.Element("Message");
            var data = e.Element("EventData")?.Elements("Data") ?? e.Element("UserData")?.Descendants().Where(d => !d.HasElements) ?? [];
            // An empty element (<Data/>) is a property with no value.
            Properties = data.Select(d => new EventProperty(d.IsEmpty ? null : TypeValue(d.Value))).ToList();
        }

        public int Id { get; }
        public string ProviderName { get; }
        public byte? Level { get; }
        public long? RecordId { get; }
        public DateTime? TimeCreated { get; }
        public IList<EventProperty> Properties { get; }

        public string FormatDescription() => _description;

        /// <summary>A record read from a file holds no handle, so there is nothing to release.</summary>
        public void Dispose() { }

        /// <summary>Types a value as Windows does: hex numbers, booleans and times, else the text.</summary>
        private static object TypeValue(string text)
        {
            // Windows types each property from the event's template, for example as UInt32 or
            // Guid. Here decimal numbers stay strings, and only hex values, true/false and times
            // are converted.
            if (Regex.IsMatch(text, "^0[xX][0-9a-fA-F]{1,16}$")) return Convert.ToUInt64(text[2..], 16);
            if (text is "true" or "false") return text == "true";
            if (Regex.IsMatch(text, @"^\d{4}-\d\d-\d\dT\d\d:\d\d") && EventLogReader.ParseTime(text) is { } time) return time.ToLocalTime();
            return text;
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly IEnumerator<EventRecord> _records;

        public EventLogReader(EventLogQuery query)
        {
            // Unlike Windows' reader, which fetches events as ReadEvent asks for them, this one
            // reads every matching event into memory when it is built.
            var records = new List<EventRecord>();
            foreach (var select in XElement.Parse(query.Query).Elements("Query"))
            {
                var filters = select.Elements().Select(f => (Path: (string)f.Attribute("Path") ?? (string)select.Attribute("Path") ?? query.Path, Kind: f.Name.LocalName, XPath: Compile(f.Value))).ToList();
                foreach (var path in filters.Where(f => f.Kind == "Select").Select(f => f.Path).Distinct())
                {
                    foreach (var document in ReadChannel(path))
                    {
                        bool Matches(string kind) => filters.Any(f => f.Path == path && f.Kind == kind && document.CreateNavigator().Select(f.XPath).MoveNext());
                        if (Matches("Select") && !Matches("Suppress")) records.Add(new EventRecord(document.Root));
                    }
                }
            }

            _records = records.GetEnumerator();
        }

        public EventRecord ReadEvent() => _records.MoveNext() ? _records.Current : null;

        public void Dispose() => _records.Dispose();

        internal static DateTime? ParseTime(string text) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time : null;

        private static IEnumerable<XDocument> ReadChannel(string path)
        {
            var file = path.StartsWith("file://")
                ? path["file://".Length..]
                : System.IO.Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_DIR") ?? ".", path.Replace("/", "%4") + ".xml");
            if (!File.Exists(file))
            {
                throw new EventLogNotFoundException($"The specified channel could not be found: {path}");
            }

            var events = XElement.Parse("<Events>" + File.ReadAllText(file) + "</Events>");
            foreach (var element in events.Descendants())
            {
                element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                element.Name = element.Name.LocalName;
            }

            return events.Elements("Event").Select(e => new XDocument(e)).ToList();
        }

        private static XPathExpression Compile(string xpath)
        {
            var expression = XPathExpression.Compile(xpath);
            expression.SetContext(new QueryContext());
            return expression;
        }

        /// <summary>Gives the event XPath its function timediff(@SystemTime): milliseconds from that time to now.</summary>
        private sealed class QueryContext : XsltContext
        {
            public override bool Whitespace => false;
            public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes) => name == "timediff" ? new TimeDiff() : null;
            public override IXsltContextVariable ResolveVariable(string prefix, string name) => null;
            public override int CompareDocument(string baseUri, string nextbaseUri) => 0;
            public override bool PreserveWhitespace(XPathNavigator node) => false;
        }

        private sealed class TimeDiff : IXsltContextFunction
        {
            public int Minargs => 1;
            public int Maxargs => 1;
            public XPathResultType ReturnType => XPathResultType.Number;
            public XPathResultType[] ArgTypes => [XPathResultType.NodeSet];

            public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext) =>
                args[0] is XPathNodeIterator nodes && nodes.MoveNext() && ParseTime(nodes.Current.Value) is { } time
                    ? (DateTime.UtcNow - time).TotalMilliseconds
                    : double.NaN;
        }
    }
}
