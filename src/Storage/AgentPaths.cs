namespace HatarakiLog.Agent.Storage;

public static class AgentPaths
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HatarakiLog");

    public static string DatabasePath { get; } = Path.Combine(DataDirectory, "agent.db");

    public static string LogPath { get; } = Path.Combine(DataDirectory, "agent.log");

    public static void EnsureDataDirectory()
    {
        Directory.CreateDirectory(DataDirectory);
    }
}
