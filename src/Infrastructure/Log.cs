using System;
using System.IO;

namespace CyraVan.App.Infrastructure;

/// <summary>Registo da aplicação: uma linha por acontecimento, num ficheiro por dia em
/// <c>%APPDATA%/CyraVan/logs</c> (e na consola de depuração).</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Info(string tag, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {message}";
        System.Diagnostics.Debug.WriteLine(line);
        lock (Gate)
        {
            // Sem disco, o registo perde-se mas a aplicação segue.
            try { File.AppendAllText(Path.Combine(AppPaths.Logs, $"app-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
