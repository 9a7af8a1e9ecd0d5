using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    /// <summary>
    /// Lets picking accept only electrical equipment elements; references such as faces or edges
    /// are always rejected.
    /// </summary>
    public class ElementCategoryFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e.Category?.Id.Value == (long)BuiltInCategory.OST_ElectricalEquipment;
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
