// Stand-in for Revit's API (Revit is not on this machine): what the panel diagrams call. Drafting
// views, detail curves and family instances placed in a view are added to the document; a panel
// finds its circuits among the document's electrical systems; rotation does real arithmetic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Drafting }

    public enum GraphicsStyleType { Projection }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public partial class ViewDrafting
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Drafting)
                throw new ArgumentException("O tipo de vista não é de detalhamento.");
            var view = document.Add(new ViewDrafting { ViewType = ViewType.DraftingView, TypeId = viewFamilyTypeId });
            view.Name = $"{type.Name} {view.Id}";
            return view;
        }
    }

    public partial class FamilySymbol
    {
        private bool _active;
        public bool IsActive => _active;
        public void Activate() => _active = true;
    }

    public partial class FamilyInstance
    {
        private MEPModel _mepModel;

        public MEPModel MEPModel
        {
            get => _mepModel;
            set { _mepModel = value; if (value != null) value.Host = this; }
        }
    }

    public partial class MEPModel
    {
        /// <summary>Stand-in: the family instance the model belongs to.</summary>
        internal FamilyInstance Host { get; set; }
    }

    public partial class LocationPoint
    {
        public double Rotation { get; set; }
    }

    public partial class GraphicsStyle : Element { }

    public partial class Category
    {
        private GraphicsStyle _projectionStyle;

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) =>
            _projectionStyle ??= new GraphicsStyle { Name = Name };
    }

    public partial class CategoryNameMap : IEnumerable
    {
        private readonly Dictionary<string, Category> _items = new Dictionary<string, Category>();
        public bool Insert(string key, Category item) => _items.TryAdd(key, item);
        public IEnumerator GetEnumerator() => _items.Values.GetEnumerator();
    }

    public partial class Categories
    {
        private readonly Dictionary<BuiltInCategory, Category> _items = new Dictionary<BuiltInCategory, Category>();

        /// <summary>Stand-in: each built-in category exists once per document, made when first asked for.</summary>
        public Category get_Item(BuiltInCategory categoryId)
        {
            if (!_items.TryGetValue(categoryId, out var category))
                _items[categoryId] = category = new Category(categoryId, categoryId.ToString());
            return category;
        }
    }

    public partial class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public partial class CurveElement : Element
    {
        public Curve GeometryCurve { get; internal set; }
        public Element LineStyle { get; set; }
    }

    public partial class DetailCurve : CurveElement { }

    public partial class Document
    {
        private Settings _settings;
        public Settings Settings => _settings ??= new Settings();

        /// <summary>
        /// Stand-in: a family file that exists and is not loaded yet becomes a family named after
        /// the file; otherwise nothing is loaded and false comes back, as in Revit.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            string name = Path.GetFileNameWithoutExtension(filename);
            family = null;
            if (!File.Exists(filename) || Elements.OfType<Family>().Any(f => f.Name == name)) return false;
            family = Add(new Family { Name = name });
            return true;
        }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>
        /// Stand-in: turns a point-located element about the axis (right-hand rule); an axis along
        /// Z also turns its rotation.
        /// </summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            if (!(document.GetElement(elementId)?.Location is LocationPoint lp)) return;
            XYZ k = axis.Direction, v = lp.Point - axis.Origin;
            XYZ turned = v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            lp.Point = axis.Origin + turned;
            if (Math.Abs(Math.Abs(k.Z) - 1) < 1e-9) lp.Rotation += angle * Math.Sign(k.Z);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView)
        {
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("O tipo de família não está ativo.");
            // A generic annotation placed in a view is an annotation symbol.
            FamilyInstance instance = symbol.Category?.BuiltInCategory == BuiltInCategory.OST_GenericAnnotation
                ? new AnnotationSymbol() : new FamilyInstance();
            instance.Name = symbol.Name;
            instance.Category = symbol.Category;
            instance.Symbol = symbol;
            instance.TypeId = symbol.Id;
            instance.OwnerViewId = specView.Id;
            instance.Location = new LocationPoint(location);
            // The instance carries the named parameters its family defines, as its type holds them.
            foreach (Parameter p in symbol.Parameters.Where(p => symbol.LookupParameter(p.Definition.Name) == p))
                instance.AddParameter(p.Definition.Name, p.StorageType, Valor(p), p.IsReadOnly);
            return _doc.Add(instance);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) =>
            _doc.Add(new DetailCurve { GeometryCurve = geometryCurve, OwnerViewId = view.Id, Location = new LocationCurve(geometryCurve) });

        private static object Valor(Parameter p) => p.StorageType switch
        {
            StorageType.String => p.AsString(),
            StorageType.Double => p.AsDouble(),
            StorageType.Integer => p.AsInteger(),
            StorageType.ElementId => p.AsElementId(),
            _ => null,
        };
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ElectricalEquipment
    {
        /// <summary>Stand-in: the document's circuits whose panel is this model's family instance.</summary>
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            Host?.Document == null ? new HashSet<ElectricalSystem>()
                : new HashSet<ElectricalSystem>(Host.Document.Elements.OfType<ElectricalSystem>().Where(s => s.BaseEquipment?.Id == Host.Id));
    }
}
