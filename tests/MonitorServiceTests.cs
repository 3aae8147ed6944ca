using System.Diagnostics;
using ActivityEvent = HatarakiLog.Agent.Monitoring.ActivityEvent;
using System.Text.Json;
using HatarakiLog.Agent.Monitoring;
using HatarakiLog.Agent.Storage;

namespace HatarakiLog.Agent.Tests;

// Runs on the X display of the test command, with the libuser32.so stand-in answering user32.
public class MonitorServiceTests
{
    [Fact]
    public void RecordsEachChangeOfTheForegroundApplication()
    {
        var first = Process.Start("xterm", "-T \"Monitor test one\"");
        var second = Process.Start("xterm", "-T \"Monitor test two\"");
        try
        {
            using var store = new EventStore(TestFiles.NewPath(".db"));
            Focus("Monitor test one");
            using (var monitor = new MonitorService(store))
            {
                monitor.Start();
                WaitFor(store, e => e.PayloadJson.Contains("Monitor test one"));
                Focus("Monitor test two");
                WaitFor(store, e => e.PayloadJson.Contains("Monitor test two"));
            }

            var changes = store.ReadAll()
                .Where(e => e.EventType == "foreground_change")
                .Select(e => JsonDocument.Parse(e.PayloadJson).RootElement)
                .Select(p => (p.GetProperty("processName").GetString(), p.GetProperty("windowTitle").GetString()))
                .ToList();
            Assert.Equal([("xterm", "Monitor test one"), ("xterm", "Monitor test two")], changes);
        }
        finally
        {
            first.Kill();
            second.Kill();
        }
    }

    [Fact]
    public void RecordsAnIdleSpellPastTheThresholdAndItsEnd()
    {
        using var store = new EventStore(TestFiles.NewPath(".db"));
        using var monitor = new MonitorService(store, TimeSpan.FromSeconds(3));
        monitor.Start();
        WaitFor(store, e => e.EventType == "idle_start");
        Run("xdotool", "mousemove_relative 5 5");
        WaitFor(store, e => e.EventType == "idle_end");
    }

    [Fact]
    public void RotationDeletesOnlyEventsPastRetentionWhenThatBringsTheFileUnderTheSizeLimit()
    {
        using var store = new EventStore(TestFiles.NewPath(".db"));
        // Old and newer rows of 1 MiB each: together just over the size limit, the newer ones alone under it.
        var padding = "\"" + new string('x', 1 << 20) + "\"";
        var rows = (int)(EventStore.MaxDatabaseBytes >> 21) + 1;
        for (var i = 0; i < rows; i++)
        {
            store.Append(new ActivityEvent(DateTimeOffset.Now.AddDays(-EventStore.RetentionDays - 1), "agent_start", padding));
            store.Append(new ActivityEvent(DateTimeOffset.Now.AddDays(-1), "agent_start", padding));
        }

        using (var monitor = new MonitorService(store))
        {
            monitor.Start();
        }

        store.Rotate(); // as the hourly rotation does
        var older = store.ReadAll().Where(e => e.Timestamp < DateTimeOffset.Now.AddHours(-1)).Select(e => e.Timestamp.ToLocalTime().Date);
        Assert.Equal(Enumerable.Repeat(DateTimeOffset.Now.AddDays(-1).Date, rows), older);
    }

    private static void Focus(string title)
    {
        Run("xdotool", $"search --sync --onlyvisible --name \"{title}\" windowfocus --sync");
    }

    private static void Run(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static void WaitFor(EventStore store, Func<ActivityEvent, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!store.ReadAll().Any(match))
        {
            Assert.True(DateTime.UtcNow < deadline, "The event was not recorded in time.");
            Thread.Sleep(200);
        }
    }
}
