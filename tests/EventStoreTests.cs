using HatarakiLog.Agent.Storage;
using Microsoft.Data.Sqlite;

namespace HatarakiLog.Agent.Tests;

public class EventStoreTests
{
    [Fact]
    public void KeepsTheDeviceIdAcrossRunsAndSeesThePreviousVersionOnUpgrade()
    {
        var path = TestFiles.NewPath(".db");
        string deviceId;
        using (var store = new EventStore(path))
        {
            deviceId = store.DeviceId;
            Assert.Null(store.PreviousStoredAgentVersion);
        }

        using (var connection = new SqliteConnection("Data Source=" + path))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE device SET value = $version WHERE key = 'agentVersion';";
            command.Parameters.AddWithValue("$version", "0.9.0");
            command.ExecuteNonQuery();
        }

        using (var store = new EventStore(path))
        {
            Assert.Equal(deviceId, store.DeviceId);
            Assert.Equal("0.9.0", store.PreviousStoredAgentVersion);
            Assert.Equal(EventStore.AgentVersion, store.GetDeviceValue("agentVersion"));
            Assert.Equal(Environment.MachineName, store.GetDeviceValue("machineName"));
        }
    }
}
