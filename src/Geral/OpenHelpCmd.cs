/*
 * Revit command that hands a target to the operating system shell. On success it returns
 * Succeeded; on any exception it logs the error, puts a message into the ref parameter for Revit
 * to show, and returns Failed.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ElviRel.Comandos.Geral
{
    [Transaction(TransactionMode.Manual)]
    public class OpenHelpCmd : IExternalCommand
    {
        private const string HelpUrl = "https://vendor.example/docs/";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // UseShellExecute lets the shell choose the handler for the target instead of
                // starting it as an executable.
                var psi = new ProcessStartInfo(StringCipher.DecryptString(Module.jq.ehh, Module.dh.dux, Module.dg.duv))
                {
                    UseShellExecute = true,
                };
                // Process.Start can return null when no new process is started; the
                // null-conditional then skips Dispose.
                Process.Start(psi)?.Dispose();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ElviRel.Utils.Logger.Error(StringCipher.DecryptString(Module.jr.ehj, Module.dh.dux, Module.dg.duv), ex);
                message = StringCipher.DecryptString(Module.js.ehl, Module.dh.dux, Module.dg.duv) + ex.Message;
                return Result.Failed;
            }
        }
    }
}
