/*
 * Revit command that opens the switch numbering window modelessly after two gates. A missing
 * developer name from LicenseChecker fails the command and a missing signed-in user cancels it,
 * each with a dialog; only when both pass does AbrirJanela run. One window is tracked, and if it
 * is still loaded it is brought to the front instead of a new one being made.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Security;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.NumerarInterruptores
{
    [Transaction(TransactionMode.Manual)]
    public class NumerarInterruptoresCmd : IExternalCommand
    {
        /// <summary>
        /// Static, so it survives between runs of the command and lets a later run find the open
        /// window.
        /// </summary>
        private static NumberingWindow _janelaAtiva;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (LicenseChecker.ObterNomeDesenvolvedor() == null)
            {
                TaskDialog.Show(StringCipher.DecryptString(Module.ByteBlob55.Bytes55, Module.KeyBlob.Key, Module.IvBlob.Iv), StringCipher.DecryptString(Module.ByteBlob56.Bytes56, Module.KeyBlob.Key, Module.IvBlob.Iv));
                return Result.Failed;
            }
            if (Auth.AuthService.ObterUsuario() == null)
            {
                TaskDialog.Show(StringCipher.DecryptString(Module.ByteBlob57.Bytes57, Module.KeyBlob.Key, Module.IvBlob.Iv), StringCipher.DecryptString(Module.Blob01.Data01, Module.KeyBlob.Key, Module.IvBlob.Iv));
                return Result.Cancelled;
            }
            return AbrirJanela(commandData, ref message);
        }

        // Opening the window names WPF types; kept apart from Execute so the gates above run
        // without loading WPF.
        private Result AbrirJanela(ExternalCommandData commandData, ref string message)
        {
            try
            {
                // A window that has been closed no longer reports IsLoaded, so the next run
                // creates a fresh one.
                if (_janelaAtiva != null && _janelaAtiva.IsLoaded)
                {
                    _janelaAtiva.Activate();
                    return Result.Succeeded;
                }

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;

                _janelaAtiva = new NumberingWindow(doc);
                // Show returns at once, so the command ends while the window stays open. Later
                // edits reach the document through the handler's external event.
                _janelaAtiva.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Error(StringCipher.DecryptString(Module.Blob02.Data02, Module.KeyBlob.Key, Module.IvBlob.Iv), ex);
                // Revit shows this message with the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
