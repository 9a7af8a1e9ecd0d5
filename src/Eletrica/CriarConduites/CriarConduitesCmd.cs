using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    [Transaction(TransactionMode.Manual)]
    public class CriarConduitesCmd : IExternalCommand
    {
        /// <summary>
        /// Kept static so a second run of the command brings the open modeless window forward
        /// instead of opening another.
        /// </summary>
        private static CreateConduitsWindow _janelaAtiva;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A missing license fails the command, while a missing login only cancels it.
            if (Security.LicenseChecker.GetLicense() == null)
            {
                TaskDialog.Show("ElviRel", "Licença do ElviRel não encontrada ou expirada.");
                return Result.Failed;
            }
            if (Auth.AuthService.GetCurrentUser() == null)
            {
                TaskDialog.Show("ElviRel", "Faça login no plugin ElviRel.");
                return Result.Cancelled;
            }

            try
            {
                return AbrirJanela(commandData);
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao abrir a ferramenta Criar Conduítes.", ex);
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
            if (_janelaAtiva != null && _janelaAtiva.IsLoaded)
            {
                _janelaAtiva.Activate();
                return Result.Succeeded;
            }

            // The handler picks the devices and builds inside the event, where the model may be
            // changed; the window only sets its options and raises it.
            var handler = new ConduitBuilderEventHandler();
            var externalEvent = ExternalEvent.Create(handler);
            _janelaAtiva = new CreateConduitsWindow(commandData.Application, externalEvent, handler);
            _janelaAtiva.Show();
            return Result.Succeeded;
        }
    }
}
