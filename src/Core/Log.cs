namespace CyneNia.Core;

/// <summary>Registro de erros: uma linha datada por evento em DataDir/logs/AAAA-MM-DD.log. Nunca lança exceção.</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            string dir = Directory.CreateDirectory(Path.Combine(AppSettings.DataDir, "logs")).FullName;
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}" + (ex != null ? Environment.NewLine + ex : "") + Environment.NewLine;
            lock (Gate) File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line);
        }
        catch { /* logging must never take the program down */ }
    }
}
