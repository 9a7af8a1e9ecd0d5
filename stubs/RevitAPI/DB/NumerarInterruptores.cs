// Stand-in for Revit's API (Revit is not on this machine): what the switch numbering reads of a
// device: the electrical systems (circuits) its MEP model belongs to, and their kind.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class MEPModel
    {
        private readonly HashSet<Electrical.ElectricalSystem> _systems = new HashSet<Electrical.ElectricalSystem>();

        /// <summary>Stand-in: the set is live; adding a system to it connects the device.</summary>
        public ISet<Electrical.ElectricalSystem> GetElectricalSystems() => _systems;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { PowerCircuit }

    public partial class ElectricalSystem
    {
        public ElectricalSystemType SystemType { get; set; }
    }
}
