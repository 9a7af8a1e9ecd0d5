/*
 * Revit external command that opens the socket tagging window modelessly and returns at once, but
 * only when a saved session and a local token both exist. A missing session fails the command and
 * a missing token cancels it, each after showing a dialog. An exception while creating or showing
 * the window is logged, and its message is handed back to Revit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Auth;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Utils;
using ElviRel.Security;

namespace ElviRel.Comandos.Eletrica.TagTomadas
{
    [Transaction(TransactionMode.Manual)]
    public class TagTomadasCmd : IExternalCommand
    {
        
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            
            // The session is checked before the token; the first check that finds null decides the
            // result and the dialog text.
            var usuarioSalvo = LicenseChecker.CarregarSessao();
            if (usuarioSalvo == null)
            {
                TaskDialog.Show(Security.CriptografiaHelper.Descriptografar("Qcq7TdqHfKnYlNulRVvzlmJ8lsd1R93M0qBzS/rHvbI="), Security.CriptografiaHelper.Descriptografar("8muRMNafrLa9p+CXYnIUo5Sa0R02czJkbzgOZwwG+1A="));
                return Result.Failed;
            }

            if (AuthService.ObterTokenLocal() == null)
            {
                TaskDialog.Show(Security.CriptografiaHelper.Descriptografar("x1E7wnj2CV0nJsHmeJ1htnFNn5K4/6ULjR8lSPaN1hE="), Security.CriptografiaHelper.Descriptografar("poQNMy8RhgBRCR7Y08V7DS+4cJRho0sQzgHsNOtk4O/WfqLki6Mjx5Ndo/hhAOEsy8mLsYo0voJu33tZIVECSA=="));
                return Result.Cancelled;
            }
            
            try
            {
                TagSocketsWindow form = new TagSocketsWindow(commandData.Application);
                // Show, not ShowDialog, so Execute returns Succeeded while the window stays open,
                // and anything the window does afterwards runs outside this call.
                form.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ElviRel.Utils.Logger.Error(Security.CriptografiaHelper.Descriptografar("3IfubygvaG5V20BgyGsXARy2XVbBBuiUsCSrhOjUnLw="), ex);
                // Revit reports this message to the user because the command returns Failed.
                message = ex.Message; 
                return Result.Failed;
            }
        }
    }
}
