// Stand-in for Revit's API (Revit is not on this machine): the active view of the open document,
// and zooming to an element (nothing to do here, as there is no screen).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public View ActiveView => Document.ActiveView;

        public void ShowElements(ElementId elementId) { }
    }
}
