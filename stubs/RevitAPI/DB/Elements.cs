// Stand-in for Revit's API (Revit is not on this machine): the element kinds that several parts
// share. Each part adds the members it calls in its own partial file.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ViewType { FloorPlan, CeilingPlan, ThreeD, DraftingView, DrawingSheet, Schedule, PanelSchedule }

    public enum TagOrientation { Horizontal, Vertical }

    public partial class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
    }

    public partial class Level : Element
    {
        public double Elevation { get; set; }
    }

    public partial class ElementType : Element
    {
        public override bool IsElementType => true;
    }

    public partial class Family : Element { }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public string FamilyName => Family?.Name;
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
    }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
    }

    public partial class IndependentTag : Element
    {
        /// <summary>Stand-in: the id of the tagged element.</summary>
        public ElementId TaggedId { get; set; } = ElementId.InvalidElementId;

        public XYZ TagHeadPosition { get; set; }
        /// <summary>
        /// TagText is settable and stays null unless set in this stub, whereas in Revit it is
        /// read-only text made from the tag's label.
        /// </summary>
        public string TagText { get; set; }

        /// <summary>
        /// The leader flag and the orientation are ignored here; Revit gives the new tag a leader
        /// and an orientation from them.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId,
            Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            var symbol = document.GetElement(symbolId) as FamilySymbol;
            var host = document.GetElement(referenceToTag.ElementId);
            return document.Add(new IndependentTag
            {
                Name = symbol?.Name,
                Category = symbol?.Category,
                TypeId = symbolId,
                OwnerViewId = ownerDBViewId,
                TaggedId = referenceToTag.ElementId,
                TagHeadPosition = pnt,
                LevelId = host?.LevelId ?? ElementId.InvalidElementId,
            });
        }

        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId> { TaggedId };
    }
}
