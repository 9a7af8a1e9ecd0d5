/*
 * Revit command that opens a fixed invite link with the system's default handler. It returns
 * Succeeded, or Failed with the error text in message when starting the handler throws.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral
{
    [Transaction(TransactionMode.Manual)]
    public class OpenTelegramCmd : IExternalCommand
    {
        private const string TelegramUrl = "https://t.me/+GrupoExemplo";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // UseShellExecute lets the shell hand the link to its default program, since a
                // link is not an executable path.
                var psi = new ProcessStartInfo(TelegramUrl)
                {
                    UseShellExecute = true
                };
                // Start may return null when no new process is created. Otherwise the process
                // handle is released at once, without waiting for the program.
                Process.Start(psi)?.Dispose();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Error("OpenTelegramCmd", ex);
                message = "Erro ao abrir o Telegram: " + ex.Message;
                return Result.Failed;
            }
        }
    }
}
