// Stand-in for Revit's API (Revit is not on this machine): the view change the panel diagrams ask
// for once their drafting view is made.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        /// <summary>Stand-in: the asked view becomes the document's active view.</summary>
        public void RequestViewChange(View view) => Document.ActiveView = view;
    }
}
