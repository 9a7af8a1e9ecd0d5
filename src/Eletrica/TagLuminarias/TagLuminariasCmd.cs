/*
 * Revit command that checks for a license and a logged-in user, then opens the luminaire tagging
 * window modelessly and returns as soon as the window is shown. A missing license returns Failed,
 * and a missing user returns Cancelled. Any exception while the window is created or shown is
 * logged, and its message is passed back to Revit through message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Utils;
using System;
using System.Windows;

namespace ElviRel.Comandos.Eletrica.TagLuminarias
{
    [Transaction(TransactionMode.Manual)]
    public class TagLuminariasCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (Security.LicenseChecker.GetLicense() == null)
            {
                TaskDialog.Show("ElviRel", "O plugin ElviRel está embaralhado, não é possível executar.");
                return Result.Failed;
            }
            if (Auth.AuthService.GetCurrentUser() == null)
            {
                TaskDialog.Show("ElviRel", "Faça login no plugin ElviRel.");
                return Result.Cancelled;
            }

            try
            {
                var window = new TagLuminariasWindow(commandData.Application);
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao abrir ferramenta Tag Luministas.", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
