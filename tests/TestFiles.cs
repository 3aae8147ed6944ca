namespace HatarakiLog.Agent.Tests;

static class TestFiles
{
    public static string NewPath(string extension)
    {
        return Path.Combine(Path.GetTempPath(), "hatarakilog-tests", Guid.NewGuid().ToString("N") + extension);
    }
}
