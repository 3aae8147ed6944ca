using System.Diagnostics;
using System.Reflection;
using HatarakiLog.Agent.Monitoring;
using Microsoft.Data.Sqlite;
using ActivityEvent = HatarakiLog.Agent.Monitoring.ActivityEvent;

namespace HatarakiLog.Agent.Storage;

public sealed class EventStore : IDisposable
{
    public const int RetentionDays = 7;
    public const long MaxDatabaseBytes = 200L * 1024 * 1024;
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    private readonly SqliteConnection _connection;
    private readonly object _gate = new();
    public string DatabasePath { get; }
    public string? PreviousStoredAgentVersion { get; private set; }

    public EventStore(string databasePath)
    {
        DatabasePath = databasePath;
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        };

        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();
        Execute("PRAGMA journal_mode=WAL;");
        Execute("PRAGMA synchronous=NORMAL;");
        InitializeSchema();
        EnsureDeviceInfo();
    }

    private void InitializeSchema()
    {
        Execute("""
            CREATE TABLE IF NOT EXISTS device (
                key   TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS events (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp  TEXT NOT NULL,
                event_type TEXT NOT NULL,
                payload    TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_events_timestamp ON events(timestamp);
            """);
    }

    private void EnsureDeviceInfo()
    {
        lock (_gate)
        {
            var existingDeviceId = GetDeviceValueCore("deviceId");
            if (existingDeviceId == null)
            {
                SetDeviceValueCore("deviceId", Guid.NewGuid().ToString("D"));
            }

            SetDeviceValueCore("machineName", Environment.MachineName);
            SetDeviceValueCore("userName", Environment.UserName);
            SetDeviceValueCore("osVersion", Environment.OSVersion.VersionString);
            PreviousStoredAgentVersion = GetDeviceValueCore("agentVersion");
            SetDeviceValueCore("agentVersion", AgentVersion);
        }
    }

    public static string AgentVersion
    {
        get
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(processPath).FileVersion, out var fileVersion))
            {
                return fileVersion.ToString(3);
            }

            return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    public string DeviceId => GetDeviceValue("deviceId") ?? string.Empty;

    public string? GetDeviceValue(string key)
    {
        lock (_gate)
        {
            return GetDeviceValueCore(key);
        }
    }

    public IReadOnlyDictionary<string, string> GetDeviceInfo()
    {
        lock (_gate)
        {
            var result = new Dictionary<string, string>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT key, value FROM device ORDER BY key;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result[reader.GetString(0)] = reader.GetString(1);
            }

            return result;
        }
    }

    private string? GetDeviceValueCore(string key)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT value FROM device WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    private void SetDeviceValueCore(string key, string value)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT INTO device(key, value) VALUES($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    public void Append(ActivityEvent evt)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO events(timestamp, event_type, payload) VALUES($ts, $type, $payload);";
            command.Parameters.AddWithValue("$ts", FormatTimestamp(evt.Timestamp));
            command.Parameters.AddWithValue("$type", evt.EventType);
            command.Parameters.AddWithValue("$payload", evt.PayloadJson);
            command.ExecuteNonQuery();
        }
    }

    public List<ActivityEvent> ReadAll()
    {
        lock (_gate)
        {
            var result = new List<ActivityEvent>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT timestamp, event_type, payload FROM events ORDER BY timestamp, id;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new ActivityEvent(
                    ParseTimestamp(reader.GetString(0)),
                    reader.GetString(1),
                    reader.GetString(2)));
            }

            return result;
        }
    }

    public long CountEvents()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM events;";
            return (long)(command.ExecuteScalar() ?? 0L);
        }
    }

    public void Rotate()
    {
        lock (_gate)
        {
            long deleted = 0;
            var cutoff = DateTimeOffset.UtcNow.AddDays(-RetentionDays);

            deleted += ExecuteNonQuery(
                "DELETE FROM events WHERE timestamp < $cutoff;",
                ("$cutoff", FormatTimestamp(cutoff)));

            if (deleted > 0)
            {
                Execute("VACUUM;");
                Execute("PRAGMA wal_checkpoint(TRUNCATE);");
            }

            var guard = 0;
            while (GetDatabaseSizeBytes() > MaxDatabaseBytes && guard++ < 20)
            {
                var total = CountEventsCore();
                if (total == 0)
                {
                    break;
                }

                var limit = Math.Max(1, total / 10);
                deleted += ExecuteNonQuery(
                    "DELETE FROM events WHERE id IN (SELECT id FROM events ORDER BY timestamp, id LIMIT $limit);",
                    ("$limit", limit));
                Execute("VACUUM;");
                Execute("PRAGMA wal_checkpoint(TRUNCATE);");
            }

            if (deleted > 0)
            {
                Execute("VACUUM;");
                Execute("PRAGMA wal_checkpoint(TRUNCATE);");
                AgentLog.Info($"Rotate: deleted {deleted} events.");
            }
        }
    }

    private long GetDatabaseSizeBytes()
    {
        long size = 0;
        foreach (var path in new[] { DatabasePath, DatabasePath + "-wal" })
        {
            var info = new FileInfo(path);
            if (info.Exists)
            {
                size += info.Length;
            }
        }

        return size;
    }

    private long CountEventsCore()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM events;";
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    private void Execute(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private long ExecuteNonQuery(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command.ExecuteNonQuery();
    }

    public static string FormatTimestamp(DateTimeOffset value)
    {
        return value.ToUniversalTime().ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static DateTimeOffset ParseTimestamp(string value)
    {
        return DateTimeOffset.Parse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            try
            {
                Execute("PRAGMA wal_checkpoint(TRUNCATE);");
            }
            catch
            {
            }

            _connection.Dispose();
        }
    }
}
