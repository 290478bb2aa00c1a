/*
 * Writes event records into each test's channel files, collects one datatype through the plug-in
 * as the host would, and checks the decoded protobuf fields, including values the plug-in derives
 * rather than copies, such as exception names, hex parsing and uptime. CrashData and HangData give
 * property lists that RuleTests reuses. The last test starts the plug-in and drives it with power
 * notifications. It waits on DatatypeValueChanged before each collection and then checks that
 * OnStop returns in time.
 */
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Xunit;

namespace EventLogCollectorTests;

/// <summary>One test for each collected datatype and for the life cycle, through the host's calls.</summary>
public class CollectionTests : PluginTest
{
    /// <summary>
    /// Gives fifteen crash properties, with the name at index 0 and the exception code at index 6;
    /// [..count] keeps the first count entries, so a count of 14 drops the last one and yields a
    /// short record.
    /// </summary>
    internal static string[] CrashData(string name, string exceptionCode = "c0000005", int count = 15) =>
        new[] { name, "1.0.0.0", "5f000000", "ntdll.dll", "10.0.1", "6a000000", exceptionCode, "0x1234", "0x1a2b", "0x1d9a1b2c3d4e5f6", "/missing/app.exe", "/missing/ntdll.dll", "report", "", "" }[..count];

    /// <summary>
    /// Nine hang properties: the name first and the application path at index 5.
    /// </summary>
    internal static string[] HangData(string name) => [name, "2.0", "1a2b", "1d9a1b2c3d4e5f6", "Cross-thread", "/missing/hang.exe", "report", "", ""];

    [Fact]
    public void CollectsApplicationCrashes()
    {
        Write("Application", Event("Application Error", 1000, Ago(10), CrashData("a.exe")), Event("Application Error", 1000, Ago(5), CrashData("b.exe", "e0434352")));

        var items = CollectItems<ApplicationCrashEvent>();
        var crash = ApplicationCrashEvent.Parser.ParseFrom(items[0].SerializedBlob);

        // Item ids are the datatype name plus the record's position in time order, so a.exe is _0
        // and b.exe is _1.
        Assert.Equal(["ApplicationCrashEvent_0", "ApplicationCrashEvent_1"], items.Select(i => i.ItemId.Value));
        // Event always writes Level 2, and SeverityError is expected; the code c0000005 is
        // expected as its status name rather than as the hex text.
        Assert.Equal(("a.exe", "STATUS_ACCESS_VIOLATION", EventSeverityLevel.SeverityError), (crash.Name, crash.ExceptionString, crash.Severity));
    }

    [Fact]
    public void CollectsApplicationHangs()
    {
        Write("Application", Event("Application Hang", 1002, Ago(5), HangData("hung.exe")));

        var hang = Assert.Single(Collect<ApplicationHangEvent>());

        Assert.Equal("hung.exe", hang.Name);
        Assert.Equal("/missing/hang.exe", hang.ApplicationPath);
    }

    [Fact]
    public void CollectsDiagnosticPerformance()
    {
        // Event 100 gets 44 properties, the count at which its fields are read, since 43 leaves
        // them empty in RuleTests; index 1 is the start time, index 5 the duration and index 25
        // the degradation flag.
        var (start, data) = (Ago(20), Enumerable.Repeat("7", 44).ToArray());
        (data[1], data[5], data[25]) = (start.ToString("o"), "61000", "true");
        // Event 101 gets 15 properties, the count its fields need, with the start time at index 0.
        var app = Enumerable.Repeat("7", 15).ToArray();
        (app[0], app[6]) = (start.ToString("o"), null); // a slow start whose version has no value
        Write("Microsoft-Windows-Diagnostics-Performance/Operational", Event("Microsoft-Windows-Diagnostics-Performance", 100, Ago(5), data), Event("Microsoft-Windows-Diagnostics-Performance", 101, Ago(4), app));

        var events = Collect<DiagnosticPerformanceEvent>();

        Assert.Equal(2, events.Count);
        var boot = events[0];
        // Results follow record order, 100 then 101; the null at index 6 was written as an empty
        // Data element and is expected back as no value, not as an empty string.
        Assert.Equal((101, "7", null), (events[1].EventID, events[1].DiagnosticsName, events[1].DiagnosticsVersion));

        Assert.Equal(100, boot.EventID);
        Assert.Equal(61000UL, boot.DurationInMs);
        Assert.True(boot.IsDegradation);
        // Ago trims to whole seconds, so the start time survives the round trip through the o
        // format exactly.
        Assert.Equal(start, boot.StartTime.ToDateTime());
    }

    [Fact]
    public void CollectsBsodsWithDumpDetails()
    {
        var (first, second) = (Ago(10), Ago(5));
        WriteBugChecks(first, second);
        // The dump is 12 seconds older than the first record, inside the 30-second window that
        // RuleTests checks, so only that record takes its header values.
        WriteDump("PAGEDU64", first.AddSeconds(-12), 0x9f);

        var bsods = Collect<BsodEvent>();

        Assert.Equal(2, bsods.Count);
        // The first record takes its code and first parameter from the dump header instead of from
        // its 0x1a text, and CrashDumpEnabled 3 is shown as Small memory dump.
        Assert.Equal((0x9fU, 0x1000UL, "Small memory dump", bsods[0].BugCheckTime), (bsods[0].BugCheckCode, bsods[0].BugCheckParam1, bsods[0].KernelModeCrashDumpSetting, bsods[0].EventTime));
        Assert.Equal("0x0000009f (0x0000000000001000, 0x0000000000001001, 0x0000000000001002, 0x0000000000001003)", bsods[0].BugCheckString);
        // The second record finds no dump, so it keeps the parsed text, the record's own dump path
        // and no crash-dump setting.
        Assert.Equal((0x1aU, 0x41790UL, "/missing/MEMORY.DMP", null), (bsods[1].BugCheckCode, bsods[1].BugCheckParam1, bsods[1].DumpFilePath, bsods[1].KernelModeCrashDumpSetting));
        // The description is the rendered Message, which Event builds from the provider and the
        // id.
        Assert.Equal((second, "report-2", "Microsoft-Windows-WER-SystemErrorReporting 1001"), (bsods[1].BugCheckTime.ToDateTime(), bsods[1].BugCheckReportID, bsods[1].BugCheckDescription));
    }

    [Fact]
    public void CollectsBsodList()
    {
        WriteBugChecks(Ago(10), Ago(5));

        var item = Assert.Single(CollectItems<BsodEventList>());

        Assert.Equal("BsodEventList_0", item.ItemId.Value);
        Assert.Equal(["report-1", "report-2"], BsodEventList.Parser.ParseFrom(item.SerializedBlob).BsodEvents.Select(b => b.BugCheckReportID));
    }

    [Fact]
    public void CollectsBlueScreenErrorReports()
    {
        string[] Report(string eventName) => ["bucket", "", eventName, "", "", "10.0.19045.2.0.0.256.48", "1033", "9f", "3", "ffff", "0", "0", "", "", "", "", "", "", "", "report"];
        Write("Application", Event("Windows Error Reporting", 1001, Ago(6), Report("APPCRASH")), Event("Windows Error Reporting", 1001, Ago(5), Report("BlueScreen")));

        // The APPCRASH report is dropped and only BlueScreen is kept; its code 9f at index 7 is
        // read as hex, while the first parameter stays text.
        var report = Assert.Single(Collect<WERBsodEvent>());

        Assert.Equal((0x9fU, "3", "10.0.19045.2.0.0.256.48", "report"), (report.BugCheckCode, report.BugCheckParam1, report.OsVersion, report.ReportId));
    }

    [Fact]
    public void CollectsUnexpectedShutdowns()
    {
        Write("System", Event("Microsoft-Windows-Kernel-Power", 41, Ago(5), "159", "0x3", "0xffffc18a1b3e6060", "0x1", "0x2", "false", "0"));

        var shutdown = Assert.Single(Collect<UnexpectedShutdownEvent>());

        // 159 is read as decimal and the 0x values as hex; the lower-case false comes back as
        // False.
        Assert.Equal((159U, 3UL, 0xffffc18a1b3e6060UL, "False"), (shutdown.BugCheckCode, shutdown.BugCheckParam1, shutdown.BugCheckParam2, shutdown.SleepInProgress));
    }

    [Fact]
    public void CollectsWifiConnections()
    {
        // Profile is at index 3 and SSID at 4, with the PHY type, authentication and cipher at
        // indexes 6 to 8.
        Write("Microsoft-Windows-WLAN-AutoConfig/Operational",
            Event("Microsoft-Windows-WLAN-AutoConfig", 8001, Ago(5), "{guid}", "Intel Wi-Fi", "Automatic", "home", "home-ssid", "Infrastructure", "802.11ac", "WPA2-Personal", "AES"));

        var wifi = Assert.Single(Collect<WiFiConnectEvent>());

        Assert.Equal(("home", "home-ssid", "802.11ac", "WPA2-Personal", "AES"), (wifi.ProfileName, wifi.Ssid, wifi.PhyType, wifi.AuthenticationAlgorithm, wifi.CipherAlgorithm));
    }

    [Fact]
    public void CollectsWirelessSecurity()
    {
        // The 8001 record yields no security event; 11005 is a success, and 11006 a failure whose
        // reason code and text are at indexes 6 and 7.
        Write("Microsoft-Windows-WLAN-AutoConfig/Operational",
            Event("Microsoft-Windows-WLAN-AutoConfig", 8001, Ago(7), "{guid}", "Intel Wi-Fi", "Automatic", "home", "home-ssid", "Infrastructure", "802.11ac", "WPA2-Personal", "AES"),
            Event("Microsoft-Windows-WLAN-AutoConfig", 11005, Ago(6), "Intel Wi-Fi", "{guid}", "Infrastructure", "home-ssid"),
            Event("Microsoft-Windows-WLAN-AutoConfig", 11006, Ago(5), "Intel Wi-Fi", "{guid}", "Infrastructure", "cafe", "", "", "229378", "The key exchange timed out."));

        var events = Collect<WirelessSecurityEvent>();

        Assert.Equal([(11005, true, "home-ssid", null, null), (11006, false, "cafe", 229378U, "The key exchange timed out.")],
            events.Select(e => (e.EventID, e.Succeeded, e.Ssid, e.ReasonCode, e.ReasonText)));
    }

    [Fact]
    public void CollectsBoots()
    {
        var bootTime = Ago(60);
        // BootTime is expected from the last property, not from TimeCreated a minute later, and
        // the first four properties join into 10.0.19045.2.
        Write("System", Event("Microsoft-Windows-Kernel-General", 12, bootTime.AddMinutes(1), "10", "0", "19045", "2", "0", "0", bootTime.ToString("o")));

        var boot = Assert.Single(Collect<OsBootInfo>());

        Assert.Equal((bootTime, "10.0.19045.2", 0U), (boot.BootTime.ToDateTime(), boot.OsVersion, boot.BootMode));
    }

    [Fact]
    public void CollectsRestartsWithUptimeSinceTheLastBoot()
    {
        var bootTime = Ago(60);
        Write("System",
            Event("Microsoft-Windows-Kernel-General", 12, bootTime.AddMinutes(1), "10", "0", "19045", "2", "0", "0", bootTime.ToString("o")),
            Event("User32", 1074, bootTime.AddMinutes(50), "C:\\Windows\\system32\\shutdown.exe", "PC", "Other (Planned)", "0x80000000", "restart", "patch", "PC\\admin"));
        // Boots are collected before restarts; the expected LastBootTime is that boot, and uptime
        // runs to the 1074 record 50 minutes later, 50 × 60 = 3000 seconds.
        Collect<OsBootInfo>();

        var restart = Assert.Single(Collect<OsRestartShutdownInfo>());

        Assert.Equal(("C:\\Windows\\system32\\shutdown.exe", "Other (Planned)", "restart", "PC\\admin"), (restart.ProcessName, restart.Reason, restart.ShutdownType, restart.UserName));
        Assert.Equal((bootTime, 3000UL), (restart.LastBootTime.ToDateTime(), restart.UptimeInSeconds));
    }

    [Fact]
    public async Task CollectsUptimeAfterPowerResumeAndResumeNoticeAndStopsPromptly()
    {
        // Uptime collection throws while this reads as off, as RuleTests shows; the constructor
        // clears it for every other test.
        Environment.SetEnvironmentVariable("AUDITPOL_PROCESS_CREATION", "Success and Failure");
        var lastActive = Ago(2);
        Write("Security", Event("Microsoft-Windows-Security-Auditing", 4688, Ago(3)), Event("Microsoft-Windows-Security-Auditing", 4688, lastActive));
        using var changed = new SemaphoreSlim(0);
        // Only the uptime item releases the semaphore, so each WaitAsync waits for one change of
        // that item.
        Plugin.DatatypeValueChanged += (_, e) => { if (e.ItemId.Value == "OperatingSystemUptimeInfo_0") changed.Release(); };
        Plugin.OnStart();

        Notifications.Deliver(new PowerModeChangedEvent { Mode = PowerModeChangedEvent.PowerMode.PBT_APMRESUMEAUTOMATIC });
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(10)));
        var first = Assert.Single(Collect<OperatingSystemUptimeInfo>());
        // Only this newer record is expected in the second snapshot's count.
        Write("Security", Event("Microsoft-Windows-Security-Auditing", 4688, DateTime.UtcNow));
        // A resume notice reaches the plug-in after the 20-second delay it asks for.
        Notifications.Deliver(new SuspendResumeNotificationEvent { Type = SuspendResumeNotificationEvent.SuspendResumeType.PBT_APMRESUMEAUTOMATIC });
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(30)));
        var second = Assert.Single(Collect<OperatingSystemUptimeInfo>());
        // OnStop runs on the thread pool so that WaitAsync can bound it, throwing TimeoutException
        // after 5 seconds.
        await Task.Run(Plugin.OnStop).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal((2U, lastActive), (first.ProcessCreationCount, first.LastActiveTime.ToDateTime()));
        // Uptime runs from boot to the last activity, truncated to whole seconds.
        Assert.Equal((ulong)(first.LastActiveTime.ToDateTime() - first.BootTime.ToDateTime()).TotalSeconds, first.UptimeInSeconds);
        // BootTime must lie no more than 1 second after, and no more than 60 seconds before, the
        // current time less Environment.TickCount64.
        Assert.InRange((DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64) - first.BootTime.ToDateTime()).TotalSeconds, -1, 60);
        Assert.Equal(1U, second.ProcessCreationCount);
    }
}
