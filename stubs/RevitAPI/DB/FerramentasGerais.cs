// Stand-in for Revit's API (Revit is not on this machine): what the general tools call (camera
// field of view, colour tags, filter tags, batch export): rotations, ray casts against the
// elements' boxes, extrusions, direct shapes, graphic overrides, fill patterns, sheets and export.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        /// <summary>The id of a built-in category: its BuiltInCategory.</summary>
        public ElementId(BuiltInCategory builtInCategory) : this((long)builtInCategory) { }
    }

    public partial class Element
    {
        /// <summary>Stand-in: the element's box in model coordinates (null: no geometry for ray casts).</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public partial class View
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        /// <summary>
        /// Settable here; in Revit this property is read-only.
        /// </summary>
        public bool IsTemplate { get; set; }

        /// <summary>
        /// Stores the settings even with no open transaction; Revit throws when a document is
        /// changed outside one.
        /// </summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
            _overrides[elementId] = overrideGraphicSettings;
    }

    public partial class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; }
    }

    public partial class Transform
    {
        private XYZ _axis;
        private double _angle;

        /// <summary>A rotation about an axis through the origin, by an angle in radians.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => new Transform { _axis = axis.Normalize(), _angle = angle };

        /// <summary>Rotates the vector (Rodrigues' formula).</summary>
        public XYZ OfVector(XYZ vec)
        {
            double cos = Math.Cos(_angle), sin = Math.Sin(_angle);
            return vec * cos + _axis.CrossProduct(vec) * sin + _axis * (_axis.DotProduct(vec) * (1 - cos));
        }
    }

    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<BuiltInCategory>(categories); }
        internal override bool Passes(Element element) => element.Category != null && _categories.Contains(element.Category.BuiltInCategory);
    }

    public enum FindReferenceTarget { Element }

    public partial class Reference
    {
        public XYZ GlobalPoint { get; internal set; }
    }

    public partial class ReferenceWithContext
    {
        private readonly Reference _reference;
        internal ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }

    /// <summary>
    /// Stand-in: casts a ray against the boxes of the elements that pass the filter and are shown
    /// in the 3D view; the nearest hit ahead of the origin wins.
    /// </summary>
    public partial class ReferenceIntersector
    {
        private readonly ElementFilter _filter;
        private readonly View3D _view;

        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            _filter = filter;
            _view = view3d;
        }

        /// <summary>
        /// Never read here, so linked models are never searched; Revit searches them when this is
        /// true.
        /// </summary>
        public bool FindReferencesInRevitLinks { get; set; }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            ReferenceWithContext nearest = null;
            foreach (Element e in new FilteredElementCollector(_view.Document, _view.Id))
            {
                if (e.BoundingBox == null || !_filter.Passes(e)) continue;
                double? t = Hit(origin, direction, e.BoundingBox);
                // Proximity here is the ray parameter, which is a distance only for a unit-length
                // direction; Revit reports the distance from the ray's origin to the hit.
                if (t.HasValue && (nearest == null || t.Value < nearest.Proximity))
                    nearest = new ReferenceWithContext(new Reference(e) { GlobalPoint = origin + direction * t.Value }, t.Value);
            }
            return nearest;
        }

        // Slab test: the ray parameter where it enters the box (or leaves it, from inside).
        private static double? Hit(XYZ o, XYZ d, BoundingBoxXYZ box)
        {
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            double[] oo = { o.X, o.Y, o.Z }, dd = { d.X, d.Y, d.Z };
            double[] lo = { box.Min.X, box.Min.Y, box.Min.Z }, hi = { box.Max.X, box.Max.Y, box.Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-12)
                {
                    if (oo[i] < lo[i] || oo[i] > hi[i]) return null;
                    continue;
                }
                double t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMax < tMin || tMax < 0) return null;
            return tMin >= 0 ? tMin : tMax;
        }
    }

    public abstract partial class GeometryObject { }

    public partial class Solid : GeometryObject
    {
        internal Solid() { }
    }

    public partial class CurveLoop
    {
        private readonly List<Curve> _curves;
        private CurveLoop(List<Curve> curves) { _curves = curves; }

        /// <summary>The curves must join end to end; otherwise this throws, as Revit does.</summary>
        public static CurveLoop Create(IList<Curve> curves)
        {
            for (int i = 1; i < curves.Count; i++)
                if (!curves[i - 1].GetEndPoint(1).IsAlmostEqualTo(curves[i].GetEndPoint(0)))
                    throw new ArgumentException("As curvas não formam um contorno contínuo.");
            return new CurveLoop(curves.ToList());
        }

        internal bool IsClosed => _curves.Count > 1 && _curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0));
    }

    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops.Count == 0 || profileLoops.Any(l => !l.IsClosed) || extrusionDist <= 0)
                throw new ArgumentException("Perfil aberto ou distância de extrusão inválida.");
            // Returns an empty Solid once the checks pass; Revit returns the extruded solid
            // itself.
            return new Solid();
        }
    }

    public partial class DirectShape : Element
    {
        private readonly List<GeometryObject> _shape = new List<GeometryObject>();

        /// <summary>
        /// Takes any category id and needs no open transaction; Revit throws for a category
        /// DirectShape does not allow and for a change outside a transaction.
        /// </summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.Add(new DirectShape { Category = new Category((BuiltInCategory)categoryId.Value, "DirectShape") });

        public void SetShape(IList<GeometryObject> shape)
        {
            _shape.Clear();
            _shape.AddRange(shape);
        }
    }

    public partial class OverrideGraphicSettings
    {
        private ElementId _surfacePatternId = ElementId.InvalidElementId;
        private Color _surfaceColor, _lineColor;
        private int _transparency;

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { _surfacePatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { _surfaceColor = color; return this; }
        /// <summary>
        /// Keeps any value; Revit throws when the transparency lies outside 0 to 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { _transparency = transparency; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { _lineColor = color; return this; }
    }

    public partial class FillPattern
    {
        /// <summary>Stand-in: settable.</summary>
        public bool IsSolidFill { get; set; }
    }

    public partial class FillPatternElement : Element
    {
        /// <summary>Stand-in: the pattern this element holds.</summary>
        public FillPattern FillPattern { get; set; } = new FillPattern();

        public FillPattern GetFillPattern() => FillPattern;
    }

    public partial class BaseExportOptions
    {
        public static IList<string> GetPredefinedSetupNames(Document document) => document.PredefinedDwgSetups.ToList();
    }

    public partial class DWGExportOptions : BaseExportOptions
    {
        /// <summary>Stand-in: the predefined setup these options come from (null: defaults).</summary>
        internal string SetupName { get; private set; }

        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
            document.PredefinedDwgSetups.Contains(setupName) ? new DWGExportOptions { SetupName = setupName } : null;
    }

    public enum PDFExportQualityType { DPI300 }
    public enum ExportPaperFormat { Default }
    public enum PageOrientationType { Auto }
    public enum ZoomType { Zoom }

    public partial class PDFExportOptions : IDisposable
    {
        public string FileName { get; set; }
        public bool Combine { get; set; }
        public PDFExportQualityType ExportQuality { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public void Dispose() { }
    }

    /// <summary>Stand-in: export writes a placeholder file at the asked path, unless the host declines.</summary>
    public partial class Document
    {
        /// <summary>Stand-in: the names of the document's predefined DWG export setups.</summary>
        public List<string> PredefinedDwgSetups { get; } = new List<string>();

        /// <summary>Stand-in: set by the caller to have the host decline every export (Export writes nothing and returns false).</summary>
        public bool DeclinesExport { get; set; }

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (DeclinesExport) return false;
            var viewNames = ExportedViews(views).Select(v => v.Name).ToList();
            string file = name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? name : name + ".dwg";
            File.WriteAllText(Path.Combine(folder, file), "DWG (substituto): " + string.Join(", ", viewNames) + " " + options?.SetupName);
            return true;
        }

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (DeclinesExport) return false;
            var views = ExportedViews(viewIds);
            if (options.Combine)
                File.WriteAllText(Path.Combine(folder, (options.FileName ?? Title) + ".pdf"), "PDF (substituto): " + string.Join(", ", views.Select(v => v.Name)));
            else
                foreach (var v in views)
                    File.WriteAllText(Path.Combine(folder, v.Name + ".pdf"), "PDF (substituto): " + v.Name);
            return true;
        }

        private List<View> ExportedViews(ICollection<ElementId> ids)
        {
            var views = ids.Select(id => GetElement(id) as View).ToList();
            if (views.Count == 0 || views.Any(v => v == null))
                throw new ArgumentException("Alguma das vistas a exportar não existe no documento.");
            return views;
        }
    }
}
