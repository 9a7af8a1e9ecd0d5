// Stand-in for Revit's API (Revit is not on this machine): what circuit sizing reads and writes —
// a circuit's data, its members and panel, and what a connector is joined to.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Connector
    {
        public ConnectorSet AllRefs => new ConnectorSet(_links);
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ElectricalSystem
    {
        public string CircuitNumber { get; set; }
        public string LoadName { get; set; }
        /// <summary>Internal units.</summary>
        public double Voltage { get; set; }
        /// <summary>Internal units.</summary>
        public double ApparentLoad { get; set; }
        /// <summary>Amperes.</summary>
        public double ApparentCurrent { get; set; }
        /// <summary>Feet.</summary>
        public double Length { get; set; }
        public double Rating { get; set; }
        public FamilyInstance BaseEquipment { get; set; }
        public ElementSet Elements { get; } = new ElementSet();
    }
}

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();

        public bool Insert(Element element)
        {
            if (_items.Contains(element)) return false;
            _items.Add(element);
            return true;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
