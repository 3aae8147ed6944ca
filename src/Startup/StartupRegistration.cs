using Microsoft.Win32;
using HatarakiLog.Agent.Storage;

namespace HatarakiLog.Agent.Startup;

/// <summary>
/// Start at logon through the current user's Run key.
/// </summary>
public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "HatarakiLog.Agent";

    /// <summary>
    /// Enables start at logon once: returns true and writes the marker when the marker is absent.
    /// </summary>
    public static bool EnableOnFirstRun(string markerPath)
    {
        if (File.Exists(markerPath))
        {
            return false;
        }

        Enable();
        File.WriteAllText(markerPath, EventStore.FormatTimestamp(DateTimeOffset.Now));
        return true;
    }

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string command && command.Length > 0;
    }

    public static void Enable()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        key.SetValue(ValueName, $"\"{Application.ExecutablePath}\"");
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
