using System;
using System.IO;
using Autodesk.Revit.UI;

namespace ElviRel.Utils
{
    /// <summary>
    /// One log for the whole add-in: each call appends a line to %TEMP%\ElviRel.log. The add-in's
    /// files call it under several names; each name writes at the level it says.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static string LogPath => Path.Combine(Path.GetTempPath(), "ElviRel.log");

        // Information.
        public static void civ(string message) => Write("INFO", message, null);
        public static void Info(string message) => Write("INFO", message, null);
        public static void Log(string message, Exception ex = null) => Write(ex == null ? "INFO" : "ERRO", message, ex);
        public static void Add(string message) => Write("INFO", message, null);

        // Warnings.
        public static void ciw(string message) => Write("AVISO", message, null);
        public static void Warn(string message) => Write("AVISO", message, null);
        public static void Warning(string message) => Write("AVISO", message, null);
        public static void LogarAviso(string message) => Write("AVISO", message, null);

        /// <summary>Logs a warning and tells the user.</summary>
        public static void Avisar(string message)
        {
            Write("AVISO", message, null);
            TaskDialog.Show("Aviso", message);
        }

        // Errors.
        public static void cix(string message, Exception ex) => Write("ERRO", message, ex);
        public static void Error(string message, Exception ex = null) => Write("ERRO", message, ex);
        public static void Erro(string message, Exception ex = null) => Write("ERRO", message, ex);
        public static void ErrorItem(string message, Exception ex) => Write("ERRO", message, ex);
        public static void Append(string message, Exception ex) => Write("ERRO", message, ex);
        public static void LogError(string message, Exception ex) => Write("ERRO", message, ex);
        public static void LogarErro(string message, Exception ex) => Write("ERRO", message, ex);
        public static void Logar(string message, Exception ex) => Write("ERRO", message, ex);
        public static void WriteLine(string message, Exception ex = null) => Write("ERRO", message, ex);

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
