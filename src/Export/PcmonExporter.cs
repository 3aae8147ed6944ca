using System.Text.Json;
using HatarakiLog.Agent.Monitoring;
using HatarakiLog.Agent.Storage;

namespace HatarakiLog.Agent.Export;

/// <summary>
/// Writes the stored events to a .pcmon file: one UTF-8 JSON document with the device info and
/// every event (timestamp, type and payload as JSON).
/// </summary>
public static class PcmonExporter
{
    public sealed record ExportResult(string FilePath, int EventCount, DateTimeOffset? StartAt, DateTimeOffset? EndAt);

    public static string BuildDefaultFileName(EventStore store, List<ActivityEvent> events)
    {
        var machineName = store.GetDeviceValue("machineName") ?? Environment.MachineName;
        return $"{machineName}_{events[0].Timestamp.ToLocalTime():yyyyMMdd}-{events[^1].Timestamp.ToLocalTime():yyyyMMdd}.pcmon";
    }

    public static ExportResult Export(EventStore store, string path)
    {
        var events = store.ReadAll();

        using (var stream = File.Create(path))
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("device");
            foreach (var (key, value) in store.GetDeviceInfo())
            {
                writer.WriteString(key, value);
            }

            writer.WriteEndObject();
            writer.WriteStartArray("events");
            foreach (var evt in events)
            {
                writer.WriteStartObject();
                writer.WriteString("timestamp", EventStore.FormatTimestamp(evt.Timestamp));
                writer.WriteString("type", evt.EventType);
                writer.WritePropertyName("payload");
                writer.WriteRawValue(evt.PayloadJson);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return new ExportResult(
            path,
            events.Count,
            events.Count > 0 ? events[0].Timestamp : null,
            events.Count > 0 ? events[^1].Timestamp : null);
    }
}
