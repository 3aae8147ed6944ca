using HatarakiLog.Agent.Export;
using HatarakiLog.Agent.Monitoring;
using HatarakiLog.Agent.Startup;
using HatarakiLog.Agent.Storage;
using HatarakiLog.Agent.Telemetry;

namespace HatarakiLog.Agent.Tray;

public sealed class TrayApplicationContext : ApplicationContext
{
    private const string AppTitle = "はたらきログ 記録アプリ";

    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _startupMenuItem;
    private readonly EventStore _store;
    private readonly MonitorService _monitor;
    private bool _exiting;

    public TrayApplicationContext()
    {
        AgentPaths.EnsureDataDirectory();
        AgentLog.Info("Agent starting. version=" + EventStore.AgentVersion);
        AgentTelemetry.Initialize();

        _store = new EventStore(AgentPaths.DatabasePath);
        _monitor = new MonitorService(_store);

        try
        {
            var firstLaunch = StartupRegistration.EnableOnFirstRun(Path.Combine(AgentPaths.DataDirectory, ".first-run"));
            if (firstLaunch)
            {
                AgentTelemetry.TrackFirstLaunch(_store.DeviceId);
            }

            AgentTelemetry.TryReportAgentUpgrade(_store.DeviceId, _store.PreviousStoredAgentVersion, isFirstRun: firstLaunch);
            AgentTelemetry.TryReportDailyActive(_store.DeviceId);
            AgentTelemetry.Flush();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Startup registration failed.", ex);
        }

        _startupMenuItem = new ToolStripMenuItem("Windows ログオン時に起動")
        {
            CheckOnClick = false,
        };
        _startupMenuItem.Click += (_, _) => ToggleStartup();

        var exportItem = new ToolStripMenuItem("ログを出力...");
        exportItem.Click += (_, _) => ExportLogs();

        var aboutItem = new ToolStripMenuItem("バージョン情報...");
        aboutItem.Click += (_, _) => ShowAbout();

        var exitItem = new ToolStripMenuItem("終了");
        exitItem.Click += (_, _) => ConfirmAndExit();

        var menu = new ContextMenuStrip();
        var titleItem = new ToolStripMenuItem($"{AppTitle} v{EventStore.AgentVersion}") { Enabled = false };
        menu.Items.Add(titleItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exportItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_startupMenuItem);
        menu.Items.Add(aboutItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);
        menu.Opening += (_, _) => _startupMenuItem.Checked = SafeIsStartupEnabled();

        _notifyIcon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = $"{AppTitle} v{EventStore.AgentVersion} - 記録中",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _notifyIcon.DoubleClick += (_, _) => ExportLogs();

        Application.ApplicationExit += (_, _) => Shutdown();

        _monitor.Start();
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            using var stream = typeof(TrayApplicationContext).Assembly.GetManifestResourceStream("HatarakiLog.Agent.app.ico");
            if (stream != null)
            {
                return new System.Drawing.Icon(stream, SystemInformation.SmallIconSize);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Tray icon load failed.", ex);
        }

        return SystemIcons.Application;
    }

    private void ExportLogs()
    {
        try
        {
            var events = _store.ReadAll();
            if (events.Count == 0)
            {
                MessageBox.Show("Export できるログがまだありません。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new SaveFileDialog
            {
                Title = "ログを出力",
                FileName = PcmonExporter.BuildDefaultFileName(_store, events),
                Filter = "HatarakiLog ログ (*.pcmon)|*.pcmon",
                DefaultExt = "pcmon",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            _monitor.CaptureExportCheckpoint();
            var result = PcmonExporter.Export(_store, dialog.FileName);

            AgentTelemetry.TrackLogExport(_store.DeviceId, result);
            AgentLog.Info($"Exported {result.EventCount} events to {result.FilePath}");
            MessageBox.Show(
                $"Export が完了しました。{Environment.NewLine}{Environment.NewLine}" +
                $"ファイル: {result.FilePath}{Environment.NewLine}" +
                $"イベント数: {result.EventCount:N0}",
                AppTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Export failed.", ex);
            MessageBox.Show(
                "Export に失敗しました。" + Environment.NewLine + ex.Message,
                AppTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void ShowAbout()
    {
        using var dialog = new AboutForm(_store.DeviceId, EventStore.AgentVersion, AgentPaths.DataDirectory);
        dialog.ShowDialog();
    }

    private void ToggleStartup()
    {
        try
        {
            if (StartupRegistration.IsEnabled())
            {
                StartupRegistration.Disable();
            }
            else
            {
                StartupRegistration.Enable();
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Toggle startup failed.", ex);
            MessageBox.Show(
                "自動起動の設定変更に失敗しました。" + Environment.NewLine + ex.Message,
                AppTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static bool SafeIsStartupEnabled()
    {
        try
        {
            return StartupRegistration.IsEnabled();
        }
        catch
        {
            return false;
        }
    }

    private void ConfirmAndExit()
    {
        var result = MessageBox.Show(
            $"{AppTitle} を終了すると、PC の利用状況ログが記録されなくなります。{Environment.NewLine}{Environment.NewLine}" +
            $"次に Windows へログオンするまで(または手動で起動するまで)、稼働時間・アプリ利用状況などは残りません。{Environment.NewLine}{Environment.NewLine}" +
            "本当に終了しますか?",
            AppTitle,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result == DialogResult.Yes)
        {
            ExitThread();
        }
    }

    protected override void ExitThreadCore()
    {
        Shutdown();
        base.ExitThreadCore();
    }

    private void Shutdown()
    {
        if (_exiting)
        {
            return;
        }

        _exiting = true;

        try
        {
            _notifyIcon.Visible = false;
            _monitor.Dispose();
            _store.Dispose();
            AgentTelemetry.Flush();
            AgentLog.Info("Agent stopped.");
        }
        catch (Exception ex)
        {
            AgentLog.Error("Shutdown failed.", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Shutdown();
            _notifyIcon.Dispose();
        }

        base.Dispose(disposing);
    }
}
