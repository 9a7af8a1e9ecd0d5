// Stand-in for Revit's API (Revit is not on this machine): what the wiring tags on conduits call:
// view scale and directions, annotation symbols with leaders, and moving
// elements.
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
    }
}
