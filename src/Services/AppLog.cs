namespace FastEdiMistral.Services;

/// <summary>
/// Дневник на програмата: по един файл на ден в LocalApplicationData/FastEdiMistral/logs.
/// </summary>
public static class AppLog
{
    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastEdiMistral", "logs");

    public static string TodayLogPath => Path.Combine(LogDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>
    /// Appends one line stamped with the time; a failed write is dropped so logging never stops
    /// the program.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            File.AppendAllText(TodayLogPath, $"{DateTime.Now:HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch
        {
            // игнорираме
        }
    }

    /// <summary>
    /// The last maxChars characters of today's log; empty when there is none yet.
    /// </summary>
    public static string ReadTail(int maxChars)
    {
        var path = TodayLogPath;
        if (!File.Exists(path))
            return "";
        var text = File.ReadAllText(path);
        return text.Length > maxChars ? text[^maxChars..] : text;
    }
}
