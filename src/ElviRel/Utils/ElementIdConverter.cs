using Autodesk.Revit.DB;

namespace ElviRel.Utils
{
    /// <summary>
    /// The number behind an ElementId.
    /// </summary>
    public static class ElementIdConverter
    {
        public static long GetIdValue(ElementId id) => id.Value;
    }
}
