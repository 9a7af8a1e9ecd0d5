using System.Linq;
using Autodesk.Revit.DB;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public static partial class ConduitCommands
    {
        /// <summary>
        /// The device's first free conduit connector, of the kind ConduitHelper.FindFirstConnector
        /// looks for (cable tray/conduit domain, logical); null when it has none.
        /// </summary>
        internal static Connector FindFreeConnector(Element element) =>
            ConduitHelper.GetConnectors(element).FirstOrDefault(c => c.ConnectorType == ConnectorType.Logical && !c.IsConnected);
    }
}
