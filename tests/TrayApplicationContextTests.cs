using HatarakiLog.Agent.Startup;
using HatarakiLog.Agent.Storage;
using HatarakiLog.Agent.Tray;

namespace HatarakiLog.Agent.Tests;

// Runs in the data folder and registry that the test command gives the test host.
public class TrayApplicationContextTests
{
    [Fact]
    public void FirstLaunchRecordsRegistersAndReportsThenALaterLaunchKeepsTheUsersChoice()
    {
        if (Directory.Exists(AgentPaths.DataDirectory))
        {
            Directory.Delete(AgentPaths.DataDirectory, recursive: true);
        }

        StartupRegistration.Disable();

        using (new TrayApplicationContext())
        {
            Assert.True(StartupRegistration.IsEnabled());
        }

        var log = File.ReadAllText(AgentPaths.LogPath);
        Assert.Contains("Agent starting. version=" + EventStore.AgentVersion, log);
        Assert.EndsWith("Agent stopped." + Environment.NewLine, log);
        Assert.Equal(EventStore.AgentVersion, File.ReadAllText(Path.Combine(AgentPaths.DataDirectory, ".last-reported-version")));
        Assert.Equal(DateTimeOffset.Now.ToString("yyyy-MM-dd"), File.ReadAllText(Path.Combine(AgentPaths.DataDirectory, ".last-dau-report")));
        using (var store = new EventStore(AgentPaths.DatabasePath))
        {
            var events = store.ReadAll();
            Assert.Equal("agent_start", events[0].EventType);
            Assert.Equal("agent_stop", events[^1].EventType);
        }

        StartupRegistration.Disable();
        using (new TrayApplicationContext())
        {
            Assert.False(StartupRegistration.IsEnabled());
        }
    }
}
