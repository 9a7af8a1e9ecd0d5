using Autodesk.Revit.DB;

namespace ElviRel.Utils
{
    /// <summary>
    /// The number behind an ElementId, under each name the add-in's files call it by.
    /// </summary>
    public static class ElementIdConverter
    {
        public static long ciq(ElementId id) => id.Value;
        public static long GetIdValue(ElementId id) => id.Value;
        public static long GetId64(ElementId id) => id.Value;
        public static long GetLongId(ElementId id) => id.Value;
    }
}
