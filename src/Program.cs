using HatarakiLog.Agent.Storage;
using HatarakiLog.Agent.Tray;

namespace HatarakiLog.Agent;

static class Program
{
    private const string MutexName = @"Local\HatarakiLog.Agent.SingleInstance";

    [STAThread]
    static void Main()
    {
        // The mutex is held until Main returns, and the Local prefix limits it to this session, so
        // a second copy in the session exits.
        using var singleInstanceMutex = new Mutex(true, MutexName, out var created);
        if (!created)
        {
            return;
        }

        ApplicationConfiguration.Initialize();

        Application.Run(new TrayApplicationContext());
    }
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
