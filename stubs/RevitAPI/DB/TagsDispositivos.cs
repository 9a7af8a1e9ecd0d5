// Stand-in for Revit's API (Revit is not on this machine): what the switch, light-fixture and
// outlet tagging tools call: facing of an instance, tagged references.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        public Element SuperComponent { get; set; }
    }

    public partial class IndependentTag
    {
        public IList<Reference> GetTaggedReferences() =>
            Document?.GetElement(TaggedId) is Element host ? new List<Reference> { new Reference(host) } : new List<Reference>();
    }
}
