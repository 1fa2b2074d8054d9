namespace Zamowienia.App;

/// <summary>Log instalacji i pracy (ConfigDir/install.log): jedna linia ze znacznikiem czasu na wpis.</summary>
public static class InstallLog
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(AppConstants.ConfigDir, "install.log");

    public static void Info(string msg) => Write("INFO", msg);

    public static void Warn(string msg) => Write("WARN", msg);

    public static void Error(string msg, Exception? ex = null) =>
        Write("ERROR", ex is null ? msg : $"{msg} | {ex.GetType().Name}: {ex.Message}");

    public static void Step(int step, string title) => Write("STEP", $"Krok {step}: {title}");

    private static void Write(string level, string msg)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {(msg ?? "").Replace("\r", " ").Replace("\n", " ")}";
            lock (Gate)
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // log nie może przerwać pracy
        }
    }
}
