using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

#nullable disable
namespace ElviRel.Comandos.Eletrica.TagFiacao
{
    public partial class TagFiacaoCmd
    {
        /// <summary>
        /// Yes/no (or text) parameter that marks a conduit whose wiring is not to be tagged.
        /// </summary>
        private const string ParamNaoCriarTag = "DF_Nao_Criar_Tag";

        // Uma tag de fiação é uma instância da família de tag configurada.
        private bool IsWiringTag(FamilyInstance tag) => tag.Symbol != null && IsConfiguredTagType(tag.Symbol);

        // Gerenciada: tag de fiação que o comando colocou, isto é, com o ID do conduíte preenchido.
        private bool IsManagedTag(FamilyInstance tag) =>
            IsWiringTag(tag) && !string.IsNullOrEmpty(tag.LookupParameter(_configuracao.NomeParametroIdConduite)?.AsString());

        private bool IsConfiguredTagType(FamilySymbol tipo) => tipo.FamilyName == _configuracao.NomeFamiliaTag;

        // Devolve o parâmetro quando o conduíte está marcado para não receber tags; senão null.
        private Parameter GetParamNaoCriar(Conduit conduit)
        {
            var p = conduit.LookupParameter(ParamNaoCriarTag);
            if (p == null) return null;
            bool marcado = p.StorageType == StorageType.Integer ? p.AsInteger() == 1 : !string.IsNullOrEmpty(p.AsString());
            return marcado ? p : null;
        }
    }
}
