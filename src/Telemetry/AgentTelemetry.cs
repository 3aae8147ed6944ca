using HatarakiLog.Agent.Export;
using HatarakiLog.Agent.Storage;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace HatarakiLog.Agent.Telemetry;

public static class AgentTelemetry
{
    private static readonly object Gate = new();
    private static readonly string DailyActiveMarkerPath = Path.Combine(AgentPaths.DataDirectory, ".last-dau-report");
    private static readonly string ReportedVersionMarkerPath = Path.Combine(AgentPaths.DataDirectory, ".last-reported-version");
    private static TelemetryClient? _client;

    public static void Initialize()
    {
        lock (Gate)
        {
            if (_client != null)
            {
                return;
            }

            try
            {
                ClearLegacyTelemetryStorage();

                var configuration = TelemetryConfiguration.CreateDefault();
                configuration.ConnectionString =
                    "InstrumentationKey=YOUR_INSTRUMENTATION_KEY;" +
                    "IngestionEndpoint=https://japaneast-1.in.applicationinsights.azure.com/;" +
                    "LiveEndpoint=https://japaneast.livediagnostics.monitor.azure.com/;" +
                    "ApplicationId=YOUR_APPLICATION_ID";
                configuration.DisableOfflineStorage = true;

                _client = new TelemetryClient(configuration);
                _client.Context.Cloud.RoleName = "HatarakiLog.Agent";
                _client.Context.Cloud.RoleInstance = "HatarakiLog.Agent";
            }
            catch (Exception ex)
            {
                AgentLog.Error("Telemetry init failed.", ex);
            }
        }
    }

    public static void TrackFirstLaunch(string agentInstanceId)
    {
        TrackEvent("FirstLaunch", new Dictionary<string, string>
        {
            ["agentInstanceId"] = agentInstanceId,
        });
    }

    public static void TryReportAgentUpgrade(string agentInstanceId, string? previousStoredAgentVersion, bool isFirstRun)
    {
        var currentVersion = EventStore.AgentVersion;

        try
        {
            var previousVersion = ResolvePreviousVersion(previousStoredAgentVersion, isFirstRun);
            if (previousVersion == null || string.Equals(previousVersion, currentVersion, StringComparison.Ordinal))
            {
                WriteReportedVersionMarker(currentVersion);
                return;
            }

            TrackEvent("AgentUpgrade", new Dictionary<string, string>
            {
                ["agentInstanceId"] = agentInstanceId,
                ["previousAgentVersion"] = previousVersion,
            });
            WriteReportedVersionMarker(currentVersion);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Agent upgrade report failed.", ex);
        }
    }

    private static string? ResolvePreviousVersion(string? previousStoredAgentVersion, bool isFirstRun)
    {
        if (File.Exists(ReportedVersionMarkerPath))
        {
            return File.ReadAllText(ReportedVersionMarkerPath).Trim();
        }

        if (isFirstRun)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(previousStoredAgentVersion))
        {
            return previousStoredAgentVersion.Trim();
        }

        return null;
    }

    public static void TrackLogExport(string agentInstanceId, PcmonExporter.ExportResult result)
    {
        var properties = new Dictionary<string, string>
        {
            ["agentInstanceId"] = agentInstanceId,
            ["eventCount"] = result.EventCount.ToString(),
        };

        if (result.StartAt.HasValue)
        {
            properties["startAt"] = EventStore.FormatTimestamp(result.StartAt.Value);
        }

        if (result.EndAt.HasValue)
        {
            properties["endAt"] = EventStore.FormatTimestamp(result.EndAt.Value);
        }

        TrackEvent("LogExport", properties);
    }

    public static void TryReportDailyActive(string agentInstanceId)
    {
        var today = DateTimeOffset.Now.ToString("yyyy-MM-dd");

        try
        {
            if (File.Exists(DailyActiveMarkerPath) && File.ReadAllText(DailyActiveMarkerPath).Trim() == today)
            {
                return;
            }

            TrackEvent("DailyActive", new Dictionary<string, string>
            {
                ["agentInstanceId"] = agentInstanceId,
                ["date"] = today,
            });

            AgentPaths.EnsureDataDirectory();
            File.WriteAllText(DailyActiveMarkerPath, today);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Daily active report failed.", ex);
        }
    }

    public static void Flush()
    {
        try
        {
            _client?.Flush();
        }
        catch
        {
        }
    }

    private static void WriteReportedVersionMarker(string version)
    {
        AgentPaths.EnsureDataDirectory();
        File.WriteAllText(ReportedVersionMarkerPath, version);
    }

    private static void TrackEvent(string name, Dictionary<string, string> properties)
    {
        lock (Gate)
        {
            try
            {
                if (_client == null)
                {
                    return;
                }

                var merged = new Dictionary<string, string>
                {
                    ["appName"] = "HatarakiLog.Agent",
                    ["agentVersion"] = EventStore.AgentVersion,
                    ["osVersion"] = Environment.OSVersion.VersionString,
                };

                foreach (var (key, value) in properties)
                {
                    merged[key] = value;
                }

                _client.TrackEvent(name, merged);
            }
            catch (Exception ex)
            {
                AgentLog.Error($"Telemetry event '{name}' failed.", ex);
            }
        }
    }

    private static void ClearLegacyTelemetryStorage()
    {
        var instrumentationKey = TryGetInstrumentationKey(
            "InstrumentationKey=YOUR_INSTRUMENTATION_KEY;" +
            "IngestionEndpoint=https://japaneast-1.in.applicationinsights.azure.com/;" +
            "LiveEndpoint=https://japaneast.livediagnostics.monitor.azure.com/;" +
            "ApplicationId=YOUR_APPLICATION_ID");

        if (instrumentationKey == null)
        {
            return;
        }

        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "Application Insights",
            instrumentationKey);

        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Legacy telemetry storage cleanup failed.", ex);
        }
    }

    private static string? TryGetInstrumentationKey(string connectionString)
    {
        var parts = connectionString.Split(';').Select(part => part.Trim()).Where(part => part.Length > 0);
        foreach (var part in parts)
        {
            const string prefix = "InstrumentationKey=";
            if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return part[prefix.Length..];
            }
        }

        return null;
    }
}
