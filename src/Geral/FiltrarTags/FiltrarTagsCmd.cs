/*
 * Revit command that opens the tag filter window, gated the same way as the batch export command.
 * A missing user stops with Failed and a missing subscription session stops with Cancelled, each
 * after a dialog. Past the gates, AbrirJanela keeps a single modeless window in a static field. It
 * reactivates that window while it is loaded, and otherwise builds a new one for the active
 * document, owned by Revit's main window.
 */
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;
using System;
using System.Windows.Interop;

namespace ElviRel.Comandos.Geral.FiltrarTags
{
    [Transaction(TransactionMode.Manual)]
    public class FiltrarTagsCmd : IExternalCommand
    {
        /// <summary>
        /// Survives across runs of the command. A closed window reports IsLoaded as false and is
        /// replaced.
        /// </summary>
        private static FilterTagsWindow janelaAberta;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (Security.LicenseChecker.GetUser() == null)
            {
                TaskDialog.Show("Sessão Inválida", "Você não está logado ou sua sessão expirou.");
                return Result.Failed;
            }
            if (Auth.AuthService.GetTelegramSession() == null)
            {
                TaskDialog.Show("Acesso Restrito", "Valide sua assinatura no Telegram para usar esta ferramenta.");
                return Result.Cancelled;
            }
            try
            {
                return AbrirJanela(commandData);
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao abrir janela Filtrar Tags", ex);
                // Revit shows this message along with the Failed result.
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
            
            janelaAberta = new FilterTagsWindow(commandData.Application.ActiveUIDocument.Document);
            new WindowInteropHelper(janelaAberta).Owner = commandData.Application.MainWindowHandle;
            janelaAberta.Show();
            return Result.Succeeded;
        }
    }
}
