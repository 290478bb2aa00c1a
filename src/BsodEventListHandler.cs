/*
 * Gathers BugCheck records into a single BsodEventList. It queries the same System-log records as
 * BsodHandler by reusing that class's constants. It hands validation and parsing to an inner
 * BsodHandler built with the same start time, and wraps each parsed event in a one-element list.
 * SummarizeResult then folds those lists into one item.
 */
using System.Diagnostics.Eventing.Reader;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Collects the BugCheck records that BsodHandler parses into one BsodEventList.
    /// </summary>
    internal class BsodEventListHandler : EventLogHandler<BsodEventList>
    {
        private readonly BsodHandler _bsodHandler;
        private int _bsodEventListIndex = 0;
        private readonly DateTime _collectedFromTime;

        public BsodEventListHandler(IDtpLog log, DateTime collectedFromTime)
        {
            _bsodHandler = new BsodHandler(log, collectedFromTime);
            _collectedFromTime = collectedFromTime;
        }

        protected override int[] EventId => new[] { BsodHandler.BugCheckEventId };

        protected override string ProviderName => BsodHandler.BugCheckProviderName;

        protected override string EventLocation => BsodHandler.BugCheckEventLocation;

        public override string EventType => nameof(BsodEventList);

        /// <summary>
        /// Each read returns the next number and increments the counter, so reading it twice skips
        /// a number.
        /// </summary>
        public override int EventIndex => _bsodEventListIndex++;

        public override DateTime CollectedFromTime => _collectedFromTime;

        public override bool IsValid(EventRecord eventRecord)
        {
            return _bsodHandler.IsValid(eventRecord);
        }

        public override BsodEventList? ParseEvent(EventRecord eventRecord)
        {
            var bsodEvent = _bsodHandler.ParseEvent(eventRecord);
            // An invalid record, for which the inner handler returns null, yields null here rather
            // than an empty list.
            return bsodEvent == null ? null : new BsodEventList { BsodEvents = { bsodEvent } };
        }

        /// <summary>
        /// Merges the one-element lists of all records into a single item.
        /// </summary>
        public override void SummarizeResult(ref List<KeyValuePair<ItemId, (BsodEventList, DateTimeOffset)>> result)
        {
            // With no records, no item is produced at all.
            if (result.Count == 0)
            {
                return;
            }

            var merged = new BsodEventList { BsodEvents = { result.SelectMany(item => item.Value.Item1.BsodEvents) } };
            // The id is always "BsodEventList_0", and the item carries the first entry's time. For
            // example, three records in the result become one list of three events, kept in result
            // order.
            result = [new(new ItemId($"{EventType}_0"), (merged, result[0].Value.Item2))];
        }
    }
}
