using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using HatarakiLog.Agent.Storage;

namespace HatarakiLog.Agent.Monitoring;

/// <summary>
/// Records how the PC is used: agent start and stop, each change of the foreground application
/// or its window title, and idle spells. Samples run on a timer; the store is rotated at start and
/// then hourly.
/// </summary>
public sealed class MonitorService : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RotateInterval = TimeSpan.FromHours(1);

    private readonly EventStore _store;
    private readonly TimeSpan _idleThreshold;
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;
    private (string ProcessName, string WindowTitle)? _lastForeground;
    private DateTimeOffset? _idleSince;
    private DateTimeOffset _lastRotate;
    private bool _disposed;

    public MonitorService(EventStore store, TimeSpan? idleThreshold = null)
    {
        _store = store;
        _idleThreshold = idleThreshold ?? TimeSpan.FromMinutes(5);
    }

    public void Start()
    {
        lock (_gate)
        {
            Append("agent_start", new { agentVersion = EventStore.AgentVersion });
            _store.Rotate();
            _lastRotate = DateTimeOffset.UtcNow;
            _timer = new System.Threading.Timer(_ => Sample(), null, TimeSpan.Zero, SampleInterval);
        }
    }

    /// <summary>
    /// Records the current foreground and idle state, so that an export covers the moment it is made.
    /// </summary>
    public void CaptureExportCheckpoint()
    {
        lock (_gate)
        {
            var foreground = ReadForeground();
            Append("export_checkpoint", new
            {
                processName = foreground?.ProcessName,
                windowTitle = foreground?.WindowTitle,
                idleSeconds = (long)ReadIdleTime().TotalSeconds,
            });
        }
    }

    private void Sample()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                SampleForeground();
                SampleIdle();
                if (DateTimeOffset.UtcNow - _lastRotate >= RotateInterval)
                {
                    _store.Rotate();
                    _lastRotate = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("Monitor sample failed.", ex);
            }
        }
    }

    private void SampleForeground()
    {
        var foreground = ReadForeground();
        if (foreground == null || foreground == _lastForeground)
        {
            return;
        }

        _lastForeground = foreground;
        Append("foreground_change", new
        {
            processName = foreground.Value.ProcessName,
            windowTitle = foreground.Value.WindowTitle,
        });
    }

    private void SampleIdle()
    {
        var idle = ReadIdleTime();
        if (_idleSince == null && idle >= _idleThreshold)
        {
            _idleSince = DateTimeOffset.Now - idle;
            Append("idle_start", new { idleSeconds = (long)idle.TotalSeconds });
        }
        else if (_idleSince != null && idle < _idleThreshold)
        {
            Append("idle_end", new { idleSeconds = (long)(DateTimeOffset.Now - _idleSince.Value).TotalSeconds });
            _idleSince = null;
        }
    }

    private static (string ProcessName, string WindowTitle)? ReadForeground()
    {
        var window = NativeMethods.GetForegroundWindow();
        if (window == IntPtr.Zero)
        {
            return null;
        }

        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        using var process = Process.GetProcessById((int)processId);
        var title = new StringBuilder(512);
        NativeMethods.GetWindowText(window, title, title.Capacity);
        return (process.ProcessName, title.ToString());
    }

    private static TimeSpan ReadIdleTime()
    {
        var info = new NativeMethods.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.LASTINPUTINFO>() };
        if (!NativeMethods.GetLastInputInfo(ref info))
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }

    private void Append(string eventType, object payload)
    {
        _store.Append(new ActivityEvent(DateTimeOffset.Now, eventType, JsonSerializer.Serialize(payload)));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _timer?.Dispose();
            Append("agent_stop", new { });
        }
    }
}
