using System;
using System.IO;
using Autodesk.Revit.UI;

namespace ElviRel.Utils
{
    /// <summary>
    /// One log for the whole add-in: each call appends a line to %TEMP%\ElviRel.log at the level
    /// its name says.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static string LogPath => Path.Combine(Path.GetTempPath(), "ElviRel.log");

        // Information.
        public static void Info(string message) => Write("INFO", message, null);

        // Warnings.
        public static void Warn(string message) => Write("AVISO", message, null);

        /// <summary>Logs a warning and tells the user.</summary>
        public static void Avisar(string message)
        {
            Write("AVISO", message, null);
            TaskDialog.Show("Aviso", message);
        }

        // Errors.
        public static void Error(string message, Exception ex = null) => Write("ERRO", message, ex);

        /// <summary>Logs an error and tells the user.</summary>
        public static void ExibirErroBug(string message, Exception ex)
        {
            Write("ERRO", message, ex);
            TaskDialog.Show("Erro", ex == null ? message : message + "\n" + ex.Message);
        }

        private static void Write(string level, string message, Exception ex)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
            if (ex != null)
                line += $" | {ex.GetType().Name}: {ex.Message}";
            try
            {
                lock (Sync)
                    File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log that cannot be written must not stop the command that logs.
            }
        }
    }
}
