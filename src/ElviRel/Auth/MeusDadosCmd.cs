using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ElviRel.Auth
{
    /// <summary>
    /// Shows the signed-in account: e-mail, plan and licence expiry.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MeusDadosCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var sessao = AuthService.GetCurrentSession();
            if (sessao == null)
            {
                TaskDialog.Show("Meus dados", "Nenhum usuário conectado. Use o botão Entrar para fazer login.");
                return Result.Succeeded;
            }

            TaskDialog.Show("Meus dados",
                "E-mail: " + sessao.Email + "\n" +
                "Plano: " + sessao.Plano + "\n" +
                "Licença válida até: " + sessao.ExpiraEm.ToString("dd/MM/yyyy"));
            return Result.Succeeded;
        }
    }
}
