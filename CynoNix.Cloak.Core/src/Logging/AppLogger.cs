namespace CynoNix.Cloak.Core.Logging;

public interface ILogger
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
    void Error(string message, Exception exception);
}

/// <summary>
/// Appends one timestamped line per entry, with level and category, to the log file in the
/// per-user data folder.
/// </summary>
public sealed class AppLogger(string category) : ILogger
{
    private static readonly object Gate = new();

    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);
    public void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            AppPaths.EnsureCreated();
            File.AppendAllText(AppPaths.LogFile, line);
        }
    }
}
