/*
 * Revit command that opens the batch sheet export window. Execute first needs a logged-in user
 * from LicenseChecker and then a session from AuthService. It shows a dialog and stops at the
 * first check that is missing. Only after both checks pass does AbrirJanela run. AbrirJanela keeps
 * one modeless window per Revit session in a static field: it brings that window forward while it
 * is still loaded, and otherwise creates a new one for the active document.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Auth;
using ElviRel.Security;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral.ExportarEmLote
{
    [Transaction(TransactionMode.Manual)]
    public class ExportarEmLoteCmd : IExternalCommand
    {
        /// <summary>
        /// Shared across runs of the command. Once the window is closed, IsLoaded turns false and
        /// the next run replaces it.
        /// </summary>
        private static SheetExportWindow janelaAberta;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (LicenseChecker.GetUser() == null)
            {
                TaskDialog.Show("Sessão Inválida", "Você não está logado ou sua sessão expirou.");
                return Result.Failed;
            }
            if (AuthService.GetTelegramSession() == null)
            {
                TaskDialog.Show("Acesso Restrito", "Valide sua assinatura no Telegram para usar esta ferramenta.");
                // A missing subscription session returns Cancelled rather than Failed, so Revit
                // treats it as the user backing out instead of as an error.
                return Result.Cancelled;
            }
            try
            {
                return AbrirJanela(commandData);
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao abrir janela Exportar em Lote", ex);
                // Setting message lets Revit show the error text along with the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Kept apart from Execute (and never inlined) so the gates run without loading the
        /// window's types.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Result AbrirJanela(ExternalCommandData commandData)
        {
            if (janelaAberta != null && janelaAberta.IsLoaded)
            {
                janelaAberta.Activate();
                return Result.Succeeded;
            }
            janelaAberta = new SheetExportWindow(commandData.Application.ActiveUIDocument.Document);
            // Making Revit's main window the owner keeps this modeless WPF window above Revit and
            // tied to it.
            new WindowInteropHelper(janelaAberta).Owner = commandData.Application.MainWindowHandle;
            janelaAberta.Show();
            return Result.Succeeded;
        }
    }
}
