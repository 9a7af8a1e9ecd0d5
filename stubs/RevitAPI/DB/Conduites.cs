// Stand-in for Revit's API (Revit is not on this machine): what creating conduits calls —
// connectors and their managers, conduits and conduit types with routing preferences and sizes,
// fittings, units and rooms/spaces. Connections are real links between connector objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainHvac, DomainElectrical, DomainCableTrayConduit }

    public enum ConnectorType { End, Logical, Reference }

    public enum RoutingPreferenceRuleGroupType { Segments, Elbows }

    public partial class Transform
    {
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    }

    /// <summary>Stand-in: a connector of an element; ConnectTo links two connectors both ways.</summary>
    public partial class Connector
    {
        private readonly List<Connector> _links = new List<Connector>();

        public Connector(Element owner, Domain domain, ConnectorType connectorType, XYZ origin, XYZ direction)
        {
            Owner = owner;
            Domain = domain;
            ConnectorType = connectorType;
            Origin = origin;
            CoordinateSystem = new Transform { BasisZ = direction };
        }

        public Element Owner { get; }
        public Domain Domain { get; }
        public ConnectorType ConnectorType { get; }
        public XYZ Origin { get; }
        public Transform CoordinateSystem { get; }
        public bool IsConnected => _links.Count > 0;

        public void ConnectTo(Connector connector)
        {
            if (connector == null || connector == this || _links.Contains(connector)) return;
            _links.Add(connector);
            connector._links.Add(this);
        }

        public IList<Connector> GetMEPConnections() => _links.ToList();
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items;
        public ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly List<Connector> _connectors = new List<Connector>();

        /// <summary>Stand-in: the connectors an element carries.</summary>
        public void Add(Connector connector) => _connectors.Add(connector);

        public ConnectorSet Connectors => new ConnectorSet(_connectors);
        public ConnectorSet UnusedConnectors => new ConnectorSet(_connectors.Where(c => !c.IsConnected));
    }

    public partial class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
    }

    public partial class Element
    {
        /// <summary>
        /// This stub's UniqueId is the document title joined to the numeric id, and it is empty for
        /// an element outside a document, unlike Revit, which gives a GUID-based string.
        /// </summary>
        public string UniqueId => Document == null ? string.Empty : $"{Document.Title}-{Id.Value}";
    }

    public partial class ElementId
    {
        public int IntegerValue => (int)Value;
    }

    /// <summary>Stand-in: a room or space.</summary>
    public partial class SpatialElement : Element { }

    public abstract partial class Curve
    {
        /// <summary>Stand-in: straight-line evaluation between the end points.</summary>
        public XYZ Evaluate(double parameter, bool normalized)
        {
            XYZ a = GetEndPoint(0), b = GetEndPoint(1);
            double t = normalized ? parameter : parameter / a.DistanceTo(b);
            return a + (b - a) * t;
        }
    }

    public partial class Document
    {
        private readonly Units _units = new Units();
        public Units GetUnits() => _units;
    }

    public partial class FormatOptions
    {
        private readonly ForgeTypeId _unitTypeId;
        public FormatOptions(ForgeTypeId unitTypeId) { _unitTypeId = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => _unitTypeId;
    }

    /// <summary>Stand-in: the document's units; lengths are shown in metres.</summary>
    public partial class Units
    {
        /// <summary>
        /// The spec asked for is ignored here and the unit is always metres, whereas Revit returns
        /// the format options the document holds for that spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new FormatOptions(UnitTypeId.Meters);
    }

    public partial class RoutingPreferenceRule
    {
        /// <summary>
        /// The description is dropped in this stub, unlike Revit's rule, which keeps and exposes
        /// it.
        /// </summary>
        public RoutingPreferenceRule(ElementId mepPartId, string description) { MEPPartId = mepPartId; }
        public ElementId MEPPartId { get; }
    }

    public partial class RoutingPreferenceManager
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> _rules =
            new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();

        private List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType groupType) =>
            _rules.TryGetValue(groupType, out var list) ? list : _rules[groupType] = new List<RoutingPreferenceRule>();

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => Group(groupType).Add(rule);
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Group(groupType).Count;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) => Group(groupType)[index];
    }

    public partial class MEPSize
    {
        /// <summary>
        /// Only the nominal diameter is kept here; Revit's MEPSize also exposes the inner and outer
        /// diameters and both usage flags given to it.
        /// </summary>
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter;
        }

        public double NominalDiameter { get; }
    }

    /// <summary>Stand-in: a segment type with its list of sizes.</summary>
    public partial class Segment : ElementType
    {
        private readonly List<MEPSize> _sizes = new List<MEPSize>();
        public void AddSize(MEPSize size) => _sizes.Add(size);
        public ICollection<MEPSize> GetSizes() => _sizes.ToList();
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ConduitType : ElementType
    {
        public RoutingPreferenceManager RoutingPreferenceManager { get; } = new RoutingPreferenceManager();
    }

    /// <summary>Stand-in: a straight conduit between two points, with an End connector at each end.</summary>
    public partial class Conduit
    {
        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            var line = Line.CreateBound(startPoint, endPoint);
            var conduit = document.Add(new Conduit
            {
                Name = document.GetElement(conduitTypeId)?.Name,
                Category = new Category(BuiltInCategory.OST_Conduit, "Conduítes"),
                TypeId = conduitTypeId,
                LevelId = levelId,
                Location = new LocationCurve(line),
            });
            conduit.AddParameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, StorageType.Double, 0.0);
            conduit.ConnectorManager.Add(new Connector(conduit, Domain.DomainCableTrayConduit, ConnectorType.End, startPoint, -line.Direction));
            conduit.ConnectorManager.Add(new Connector(conduit, Domain.DomainCableTrayConduit, ConnectorType.End, endPoint, line.Direction));
            return conduit;
        }
    }

    public partial class ConduitSize
    {
        /// <summary>
        /// Only the nominal diameter is kept here; Revit's ConduitSize also keeps the inner and
        /// outer diameters, the bend radius and both usage flags.
        /// </summary>
        public ConduitSize(double nominalDiameter, double innerDiameter, double outerDiameter, double bendRadius, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter;
        }

        public double NominalDiameter { get; }
    }

    public partial class ConduitSizes : IEnumerable<ConduitSize>
    {
        internal readonly List<ConduitSize> Items = new List<ConduitSize>();
        public IEnumerator<ConduitSize> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Stand-in: the project's conduit size tables, by standard name, held by the document.</summary>
    public partial class ConduitSizeSettings : Element, IEnumerable<KeyValuePair<string, ConduitSizes>>
    {
        private readonly Dictionary<string, ConduitSizes> _byStandard = new Dictionary<string, ConduitSizes>();

        public static ConduitSizeSettings GetConduitSizeSettings(Document document) =>
            document.Elements.OfType<ConduitSizeSettings>().FirstOrDefault() ?? document.Add(new ConduitSizeSettings());

        public bool AddSize(string standardName, ConduitSize conduitSize)
        {
            if (!_byStandard.TryGetValue(standardName, out var sizes))
                _byStandard[standardName] = sizes = new ConduitSizes();
            sizes.Items.Add(conduitSize);
            return true;
        }

        public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() => _byStandard.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>Stand-in: a fitting element whose connectors join the given conduit ends.</summary>
        private Autodesk.Revit.DB.FamilyInstance NewFitting(string name, params Autodesk.Revit.DB.Connector[] ends)
        {
            // This stub always adds the fitting under a fixed name, one end connector per given
            // end, without consulting the conduit type's routing preferences as Revit does to pick
            // the fitting family.
            var fitting = _doc.Add(new Autodesk.Revit.DB.FamilyInstance
            {
                Name = name,
                Category = new Autodesk.Revit.DB.Category(Autodesk.Revit.DB.BuiltInCategory.OST_ConduitFitting, "Conexões de conduíte"),
                MEPModel = new Autodesk.Revit.DB.MEPModel { ConnectorManager = new Autodesk.Revit.DB.ConnectorManager() },
            });
            foreach (var end in ends)
            {
                var own = new Autodesk.Revit.DB.Connector(fitting, end.Domain, Autodesk.Revit.DB.ConnectorType.End, end.Origin, -end.CoordinateSystem.BasisZ);
                fitting.MEPModel.ConnectorManager.Add(own);
                own.ConnectTo(end);
            }
            return fitting;
        }

        public Autodesk.Revit.DB.FamilyInstance NewElbowFitting(Autodesk.Revit.DB.Connector connector1, Autodesk.Revit.DB.Connector connector2) =>
            NewFitting("Curva", connector1, connector2);

        public Autodesk.Revit.DB.FamilyInstance NewTeeFitting(Autodesk.Revit.DB.Connector connector1, Autodesk.Revit.DB.Connector connector2, Autodesk.Revit.DB.Connector connector3) =>
            NewFitting("Tê", connector1, connector2, connector3);
    }
}
