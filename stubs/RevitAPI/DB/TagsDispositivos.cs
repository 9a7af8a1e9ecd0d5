// Stand-in for Revit's API (Revit is not on this machine): what the switch, light-fixture and
// outlet tagging tools call: view scale, units, facing of an instance, tagged references.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("millimeters");
    }

    public static partial class UnitUtils
    {
        /// <summary>Stand-in: internal units are feet.</summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) =>
            unitTypeId == UnitTypeId.Millimeters ? value / 304.8 : value;
    }

    public partial class View
    {
        public int Scale { get; set; } = 1;
    }

    public partial class LocationPoint
    {
        public double Rotation { get; set; }
    }

    public partial class FamilyInstance
    {
        public XYZ FacingOrientation { get; set; } = XYZ.Zero;
        public Element SuperComponent { get; set; }
    }

    public partial class IndependentTag
    {
        public IList<Reference> GetTaggedReferences() =>
            Document?.GetElement(TaggedId) is Element host ? new List<Reference> { new Reference(host) } : new List<Reference>();
    }
}
