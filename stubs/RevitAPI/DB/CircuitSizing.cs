// Stand-in for Revit's API (Revit is not on this machine): what circuit sizing reads and writes —
// a circuit's data, its members and panel, the connectors that join conduits, boxes and panels,
// and the unit conversions of the electrical values.
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        public MEPModel MEPModel { get; set; }
    }

    public partial class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
    }

    public partial class ConnectorManager
    {
        public ConnectorManager(Element owner) { Owner = owner; }

        public Element Owner { get; }
        public ConnectorSet Connectors { get; } = new ConnectorSet();

        /// <summary>Stand-in: gives the owner one more connector.</summary>
        public Connector AddConnector()
        {
            var connector = new Connector(this);
            Connectors.Insert(connector);
            return connector;
        }
    }

    public partial class Connector
    {
        private readonly ConnectorManager _manager;

        internal Connector(ConnectorManager manager) { _manager = manager; }

        public Element Owner => _manager.Owner;
        public ConnectorSet AllRefs { get; } = new ConnectorSet();

        public void ConnectTo(Connector connector)
        {
            AllRefs.Insert(connector);
            connector.AllRefs.Insert(this);
        }
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items = new List<Connector>();

        public bool Insert(Connector item)
        {
            if (_items.Contains(item)) return false;
            _items.Add(item);
            return true;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ForgeTypeId
    {
        internal ForgeTypeId(double unitsPerInternal) { UnitsPerInternal = unitsPerInternal; }
        internal double UnitsPerInternal { get; }
    }

    /// <summary>Stand-in: internal units are feet, and volts and volt-amperes in feet-based SI (kg·ft²/s³).</summary>
    public static partial class UnitTypeId
    {
        private const double SquareFeetPerSquareMetre = 10.76391041670972;

        public static ForgeTypeId Meters { get; } = new ForgeTypeId(0.3048);
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId(304.8);
        public static ForgeTypeId Volts { get; } = new ForgeTypeId(1 / SquareFeetPerSquareMetre);
        public static ForgeTypeId VoltAmperes { get; } = new ForgeTypeId(1 / SquareFeetPerSquareMetre);
    }

    public static partial class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.UnitsPerInternal;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Conduit
    {
        public ConnectorManager ConnectorManager { get; set; }
    }

    public partial class ElectricalSystem
    {
        public string CircuitNumber { get; set; }
        public string LoadName { get; set; }
        public int PolesNumber { get; set; } = 1;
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

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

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

    public partial class UIDocument
    {
        /// <summary>Stand-in: zooming the view to an element leaves nothing to hold in memory.</summary>
        public void ShowElements(ElementId elementId) { }
    }
}
