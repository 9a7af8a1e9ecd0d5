// Stand-in for Revit's API (Revit is not on this machine): what the wiring tags on conduits call:
// view scale and directions, annotation symbols with leaders, and moving and
// rotating elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        public int Scale { get; set; } = 100;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
    }

    public partial class ViewSchedule : View { }

    public partial class CurveElement : Element { }

    public partial class FamilySymbol
    {
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
    }

    /// <summary>Stand-in: an instance of an annotation family placed in a view.</summary>
    public partial class AnnotationSymbol : FamilyInstance
    {
        private readonly List<Leader> _leaders = new List<Leader>();

        public void addLeader() => _leaders.Add(new Leader { End = (Location as LocationPoint)?.Point });
        public IList<Leader> GetLeaders() => _leaders;
    }

    public partial class Leader
    {
        public XYZ End { get; set; }
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove);
            if (e?.Location is LocationPoint lp) lp.Point = lp.Point + translation;
            else if (e?.Location is LocationCurve lc) lc.Curve = Line.CreateBound(lc.Curve.GetEndPoint(0) + translation, lc.Curve.GetEndPoint(1) + translation);
        }

        /// <summary>Stand-in: turns the element's point about the axis (right-hand rule).</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            if (!(document.GetElement(elementToRotate)?.Location is LocationPoint lp)) return;
            XYZ k = axis.Direction, v = lp.Point - axis.Origin;
            XYZ turned = v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            lp.Point = axis.Origin + turned;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>Stand-in: places a view-specific instance (an AnnotationSymbol for generic
        /// annotations) owned by the view; it carries copies of the symbol's named parameters.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView)
        {
            FamilyInstance instance = symbol.Category?.BuiltInCategory == BuiltInCategory.OST_GenericAnnotation
                ? new AnnotationSymbol() : new FamilyInstance();
            instance.Name = symbol.Name;
            instance.Category = symbol.Category;
            instance.Symbol = symbol;
            instance.TypeId = symbol.Id;
            instance.OwnerViewId = specView.Id;
            instance.Location = new LocationPoint(location);
            foreach (var p in symbol.Parameters.Where(p => symbol.LookupParameter(p.Definition.Name) == p))
            {
                object value = p.StorageType switch
                {
                    StorageType.String => p.AsString(),
                    StorageType.Double => p.HasValue ? p.AsDouble() : null,
                    StorageType.Integer => p.HasValue ? p.AsInteger() : null,
                    StorageType.ElementId => p.HasValue ? p.AsElementId() : null,
                    _ => null,
                };
                instance.AddParameter(p.Definition.Name, p.StorageType, value, p.IsReadOnly);
            }
            return _doc.Add(instance);
        }
    }
}
