// Stand-in for Revit's API (Revit is not on this machine): an element of the in-memory document,
// with a category, a name, parameters (by name and by BuiltInParameter), a location and a level.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        public Category(BuiltInCategory builtIn, string name)
        {
            BuiltInCategory = builtIn;
            Name = name;
            Id = new ElementId((long)builtIn);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    public partial class Element
    {
        private readonly Dictionary<string, Parameter> _byName = new Dictionary<string, Parameter>();
        private readonly Dictionary<BuiltInParameter, Parameter> _byBuiltIn = new Dictionary<BuiltInParameter, Parameter>();

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }

        /// <summary>Stand-in: the type element's id (element types have none).</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in: the view that owns a view-specific element (tags, detail items).</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in: where set, the only views that show this model element.</summary>
        public HashSet<ElementId> VisibleInViews { get; } = new HashSet<ElementId>();

        /// <summary>Stand-in: true for types (FamilySymbol, ConduitType …).</summary>
        public virtual bool IsElementType => false;

        public ElementId GetTypeId() => TypeId;

        public Parameter LookupParameter(string name) =>
            name != null && _byName.TryGetValue(name, out var p) ? p : null;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _byBuiltIn.TryGetValue(parameterId, out var p) ? p : null;

        /// <summary>Stand-in: adds (or replaces) a parameter found by its name.</summary>
        public Parameter AddParameter(string name, StorageType type, object value = null, bool isReadOnly = false)
        {
            var p = new Parameter(name, type, value, isReadOnly);
            _byName[name] = p;
            return p;
        }

        /// <summary>Stand-in: adds (or replaces) a parameter found by its BuiltInParameter.</summary>
        public Parameter AddParameter(BuiltInParameter id, StorageType type, object value = null, bool isReadOnly = false)
        {
            var p = new Parameter(id.ToString(), type, value, isReadOnly);
            _byBuiltIn[id] = p;
            return p;
        }
    }

    public partial class Location { }
}
