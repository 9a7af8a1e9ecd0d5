using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ElviRel.Comandos.Eletrica.NumerarInterruptores
{
    public partial class NumberingEventHandler
    {
        /// <summary>
        /// O tipo do sistema elétrico (circuito) de origem do dispositivo. Null quando o dispositivo
        /// não está ligado a nenhum circuito: a numeração automática o pula e a janela o lista para
        /// a numeração manual.
        /// </summary>
        public static ElectricalSystemType? GetTipoOrigem(Element dispositivo)
        {
            var sistemas = (dispositivo as FamilyInstance)?.MEPModel?.GetElectricalSystems();
            return sistemas?.FirstOrDefault()?.SystemType;
        }
    }
}
