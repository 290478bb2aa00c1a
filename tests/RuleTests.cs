/*
 * Pins down the rules behind collection by writing records and collecting through the plug-in. It
 * covers which records a query keeps and how a stored watermark bounds the window and carries over
 * to a new instance. It also covers how a single item id resolves, which crash records are
 * skipped, at which property counts performance fields are read, how BugCheck records pair with
 * dumps, and that uptime fails while auditing is off.
 */
using DCF.Common;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Xunit;

namespace EventLogCollectorTests;

/// <summary>The rules that the collections rest on.</summary>
public class RuleTests : PluginTest
{
    private static string Hang(string name, double minutesAgo, string provider = "Application Hang", int id = 1002) =>
        Event(provider, id, Ago(minutesAgo), CollectionTests.HangData(name));

    [Fact]
    public void QueryKeepsOnlyTheProviderTheIdsAndTheTimeWindow()
    {
        // Only kept passes; the others are eight days old, five minutes ahead, from another
        // provider or with id 1001.
        Write("Application", Hang("kept", 1), Hang("too-old", 8 * 1440), Hang("future", -5), Hang("other-provider", 2, "Application Error"), Hang("other-id", 3, id: 1001));

        Assert.Equal(["kept"], Collect<ApplicationHangEvent>().Select(h => h.Name));
    }

    [Theory]
    [InlineData(null, new[] { "six-days", "recent" })]
    [InlineData(240.0, new[] { "six-days", "recent" })]
    [InlineData(1.0, new[] { "recent" })]
    public void WatermarkBoundsTheWindowToSevenDaysAndSurvivesANewInstance(double? storedHoursAgo, string[] expected)
    {
        // With no stored time the window reaches back seven days, and a time 240 hours old is
        // clamped to seven days; one hour leaves only the 30-minute record.
        if (storedHoursAgo is { } hours)
        {
            File.WriteAllText(Path.Combine(Dir, "store.json"), $"{{\"ApplicationHangEventLastCollectingTime\":\"{DateTime.UtcNow.AddHours(-hours):o}\"}}");
        }
        Write("Application", Hang("eight-days", 8 * 1440), Hang("six-days", 6 * 1440), Hang("recent", 30));

        Assert.Equal(expected, Collect<ApplicationHangEvent>().Select(h => h.Name));
        // The collection stores its watermark in store.json, so a new instance finds nothing
        // newer.
        Assert.Empty(new EventLogCollector(new Agent()).Collect(new DatatypeId(nameof(ApplicationHangEvent)), ItemId.All, CancellationToken.None));
    }

    [Theory]
    [InlineData("ApplicationHangEvent_1", "second")]
    [InlineData("ApplicationHangEvent_2", null)]
    public void SpecificItemMustMatchExactlyOneRecord(string itemId, string? expected)
    {
        // Items count from 0 in time order, so _1 is second, and _2 matches no record and throws
        // ArgumentOutOfRangeException.
        Write("Application", Hang("first", 10), Hang("second", 5));

        if (expected == null)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Collect<ApplicationHangEvent>(itemId));
        }
        else
        {
            Assert.Equal(expected, Assert.Single(Collect<ApplicationHangEvent>(itemId)).Name);
        }
    }

    [Theory]
    [InlineData("broken", "c0000005", 14)]
    [InlineData("bad_module_info", "c0000005", 15)]
    [InlineData("broken", "not-hex", 15)]
    public void InvalidCrashRecordIsSkippedAndTheOthersKept(string name, string exceptionCode, int propertyCount)
    {
        // The middle record fails in one way per case: 14 properties, the name bad_module_info, or
        // a code that isn't hex; it is dropped and the ids stay contiguous.
        Write("Application",
            Event("Application Error", 1000, Ago(10), CollectionTests.CrashData("a.exe")),
            Event("Application Error", 1000, Ago(9), CollectionTests.CrashData(name, exceptionCode, propertyCount)),
            Event("Application Error", 1000, Ago(8), CollectionTests.CrashData("b.exe")));

        var items = CollectItems<ApplicationCrashEvent>();

        Assert.Equal(["ApplicationCrashEvent_0", "ApplicationCrashEvent_1"], items.Select(i => i.ItemId.Value));
        Assert.Equal(["a.exe", "b.exe"], items.Select(i => ApplicationCrashEvent.Parser.ParseFrom(i.SerializedBlob).Name));
    }

    /// <summary>
    /// Each filler reads only at one exact count: 101 at 15, 107 at 5 and 200 at 17, with 100 at 44
    /// shown in CollectionTests; other counts leave the times empty, while the description is still
    /// set.
    /// </summary>
    [Theory]
    [InlineData(100, 43, false)]
    [InlineData(101, 15, true)]
    [InlineData(101, 14, false)]
    [InlineData(107, 5, true)]
    [InlineData(107, 6, false)]
    [InlineData(200, 17, true)]
    [InlineData(200, 16, false)]
    public void PerformanceFillersReadFieldsOnlyAtTheirPropertyCount(int id, int propertyCount, bool filled)
    {
        var data = Enumerable.Repeat("7", propertyCount).ToArray();
        // Indexes 0 and 1 both hold a time, so whichever one a filler reads parses.
        data[0] = data[1] = Ago(20).ToString("o");
        Write("Microsoft-Windows-Diagnostics-Performance/Operational", Event("Microsoft-Windows-Diagnostics-Performance", id, Ago(5), data));

        var performance = Assert.Single(Collect<DiagnosticPerformanceEvent>());

        Assert.Equal((id, true, filled), (performance.EventID, performance.EventDescription.Length > 0, performance.StartTime != null));
        Assert.Equal(filled, performance.DurationInMs != null || performance.TotalTimeInMs != null);
    }

    /// <summary>
    /// Offsets are from the first record, and the second is 1 s later. With -12000 and +1, dump 1
    /// postdates the first, which takes dump 0, and the second takes dump 1 at 999 ms. With -20000
    /// and -5000, the first takes the closer dump 1 and the second gets dump 0, so a dump pairs
    /// once.
    /// </summary>
    [Theory]
    [InlineData("PAGEDU64", new[] { -12000.0, 1.0 }, 0, 1)]
    [InlineData("PAGEDU64", new[] { -31000.0 }, -1, -1)]
    [InlineData("PAGEDU64", new[] { -20000.0, -5000.0 }, 1, 0)]
    [InlineData("PAGEDUMP", new[] { -1000.0 }, 0, -1)]
    [InlineData("NOTADUMP", new[] { -1000.0 }, -1, -1)]
    public void BsodRecordPairsWithTheClosestSmallDumpAtOrUpTo30SecondsBefore(string signature, double[] dumpOffsetsInMs, int firstDump, int secondDump)
    {
        var first = Ago(10);
        WriteBugChecks(first, first.AddSeconds(1));
        for (var i = 0; i < dumpOffsetsInMs.Length; i++)
        {
            WriteDump(signature, first.AddMilliseconds(dumpOffsetsInMs[i]), 0x100 + (uint)i);
        }

        // An unpaired record keeps 0x1a from its text; dump i gives 0x100 + i.
        uint Code(int dump) => dump < 0 ? 0x1aU : 0x100U + (uint)dump;

        Assert.Equal([Code(firstDump), Code(secondDump)], Collect<BsodEvent>().Select(b => b.BugCheckCode.GetValueOrDefault()));
    }

    [Fact]
    public void UptimeThrowsWhileProcessCreationAuditingIsOff()
    {
        Plugin.OnStart();
        try
        {
            // Polls for up to 10 seconds until Collect throws DtpException; SpinUntil returns
            // false on timeout.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    Collect<OperatingSystemUptimeInfo>();
                    return false;
                }
                catch (DtpException)
                {
                    return true;
                }
            }, TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Stops the plug-in even when the assertion fails.
            Plugin.OnStop();
        }
    }
}
