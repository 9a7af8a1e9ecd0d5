using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Auth;
using ElviRel.Security;
using System.Linq;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral.ColorirTags
{
    /// <summary>
    /// Comando que abre a janela WPF do Colorir Tags, apos validar o token
    /// e a licenca do usuario.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ColorirTagsCmd : IExternalCommand
    {
        /// <summary>Referencia a janela aberta para reativar em clique repetido.</summary>
        private static ColorTagsWindow _dialog;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // 1. Token valido.
            if (LicenseChecker.ValidateToken() == null)
            {
                TaskDialog.Show(Module.Concessionaria.ColorirTagsAvisoTokenTitulo, Module.Concessionaria.ColorirTagsAvisoTokenConteudo);
                return Result.Failed;
            }

            // 2. Sem licenca ativa nega.
            if (AuthService.GetActiveLicense() == null)
            {
                TaskDialog.Show(Module.Concessionaria.ColorirTagsAvisoSemLicencaTitulo, Module.Concessionaria.ColorirTagsAvisoSemLicencaConteudo);
                return Result.Cancelled;
            }

            try
            {
                return AbrirJanela(commandData);
            }
            catch (Exception ex)
            {
                Logger.Error(Module.FluxoClassificador.FalhaAoAbrirPainel, ex);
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
            // Reativa instancia aberta sem reabrir; janela fica nao-modal.
            if (_dialog != null && _dialog.IsLoaded)
            {
                _dialog.Activate();
                return Result.Succeeded;
            }

            _dialog = new ColorTagsWindow();
            // Show (not ShowDialog) keeps Revit usable while the window is open, and the
            // command returns straight away.
            _dialog.Show();
            return Result.Succeeded;
        }
    }
}
