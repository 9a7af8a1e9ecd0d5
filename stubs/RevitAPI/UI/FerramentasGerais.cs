// Stand-in for Revit's API (Revit is not on this machine): what the general tools call on the
// user's document (filter tags redraws the view after selecting).
namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public void RefreshActiveView() { }
    }
}
