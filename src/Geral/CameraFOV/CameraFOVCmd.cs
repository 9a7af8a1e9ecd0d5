using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using ElviRel.Auth;
using ElviRel.Security;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral.CameraFOV
{
    /// <summary>
    /// Manual mode is needed because the command controls any transactions itself; opening the
    /// window starts none.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CameraFOVCmd : IExternalCommand
    {
        // VARIÁVEL ESTÁTICA: Isso impede de abrir várias janelas iguais.
        public static CameraFovWindow ActiveWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check comes before the login check, so an invalid licence returns Failed
            // even when no one is logged in.
            if (LicenseChecker.cjj() == null)
            {
                TaskDialog.Show("SISTEMA BLOQUEADO", "Licença Inválida.");
                return Result.Failed;
            }
            if (!AuthService.dst())
            {
                TaskDialog.Show("Login Necessário", "Faça login no plugin primeiro.");
                return Result.Cancelled;
            }

            try
            {
                return AbrirJanela(commandData);
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao abrir a janela, verifique se respectivamente esta telec foi fechada", ex);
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
            // SE A JANELA JÁ EXISTE E ESTÁ ABERTA, TRAZ PRO TOPO (FOCO)
            if (ActiveWindow != null && ActiveWindow.IsLoaded)
            {
                ActiveWindow.Activate(); // Traz a janela pra frente
                return Result.Succeeded;
            }

            // SE NÃO EXISTE, CRIA UMA NOVA
            ActiveWindow = new CameraFovWindow();

            // Configura o dono da janela (para não sumir atrás do Revit)
            // Owning the window by Revit's main handle keeps it above Revit and minimises it
            // along with Revit.
            new WindowInteropHelper(ActiveWindow).Owner = commandData.Application.MainWindowHandle;

            // Abre sem travar o Revit (Show em vez de ShowDialog)
            ActiveWindow.Show();

            return Result.Succeeded;
        }
    }
}
