/*
 * Revit command that gates the tag-switches tool on a readable machine id and a cached login
 * session, then opens TagSwitchWindow as a modeless window.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.TagInterruptores
{
    /// <summary>
    /// Comando externo Revit: Tag Interruptores
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class TagInterruptoresCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A null machine id ends the command as Failed before the session check runs.
            if (ElviRel.Security.LicenseChecker.GetMachineId() == null)
            {
                TaskDialog.Show("ElviRel Security", "Falha de Segurança: Erro ao ler Hardware.");
                return Result.Failed;
            }

            // Without a cached session the command returns Cancelled rather than Failed.
            if (ElviRel.Auth.AuthService.LoadCachedSession() == null)
            {
                TaskDialog.Show("ElviRel", "Por favor, faça login na aba ElviRel 2026 antes de usar esta ferramenta.");
                return Result.Cancelled;
            }

            try
            {
                var window = new TagSwitchWindow(commandData.Application);
                // Show is non-modal, so Execute returns Succeeded at once while the window stays
                // open.
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // trace de falha fatal
                ElviRel.Utils.Logger.Error("[TagInterruptores] falha ao iniciar joanela", ex);
                // Revit shows this message to the user when the result is Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
