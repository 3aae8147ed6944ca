using System.Text.Json;
using HatarakiLog.Agent.Export;
using HatarakiLog.Agent.Monitoring;
using HatarakiLog.Agent.Storage;

namespace HatarakiLog.Agent.Tests;

public class PcmonExporterTests
{
    [Fact]
    public void ExportWritesTheDeviceInfoAndEveryEventWithItsPayloadAsJson()
    {
        using var store = new EventStore(TestFiles.NewPath(".db"));
        using (var monitor = new MonitorService(store))
        {
            monitor.Start();
            monitor.CaptureExportCheckpoint();
        }

        var events = store.ReadAll();
        var fileName = PcmonExporter.BuildDefaultFileName(store, events);
        Assert.StartsWith(Environment.MachineName + "_", fileName);
        Assert.EndsWith(".pcmon", fileName);

        var result = PcmonExporter.Export(store, TestFiles.NewPath(".pcmon"));

        Assert.Equal(events.Count, result.EventCount);
        Assert.Equal(events[0].Timestamp, result.StartAt);
        Assert.Equal(events[^1].Timestamp, result.EndAt);
        using var document = JsonDocument.Parse(File.ReadAllText(result.FilePath));
        Assert.Equal(store.DeviceId, document.RootElement.GetProperty("device").GetProperty("deviceId").GetString());
        var exported = document.RootElement.GetProperty("events").EnumerateArray().ToList();
        Assert.Equal(events.Select(e => e.EventType), exported.Select(e => e.GetProperty("type").GetString()));
        var checkpoint = exported.Single(e => e.GetProperty("type").GetString() == "export_checkpoint");
        Assert.Equal(JsonValueKind.Object, checkpoint.GetProperty("payload").ValueKind);
    }

    [Fact]
    public void ExportOfAnEmptyStoreHasNoTimeRange()
    {
        using var store = new EventStore(TestFiles.NewPath(".db"));

        var result = PcmonExporter.Export(store, TestFiles.NewPath(".pcmon"));

        Assert.Equal(0, result.EventCount);
        Assert.Null(result.StartAt);
        Assert.Null(result.EndAt);
    }
}
