// Stand-in for Revit's API (Revit is not on this machine): members the general tools call that other
// parts call too (an element's parameters, a family instance's facing); kept apart so that
// one copy can stay when the parts meet.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public ParameterSet Parameters => new ParameterSet(_byName.Values.Concat(_byBuiltIn.Values));
    }

    public partial class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in: settable; the instance faces +Y unless set.</summary>
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
    }
}
