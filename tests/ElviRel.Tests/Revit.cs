using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// Tests change process-wide settings (PATH, AppData, the service address): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElviRel.Tests
{
    /// <summary>Builds the stand-in Revit session a test runs a command in.</summary>
    internal static class Revit
    {
        public static ExternalCommandData Session(Document doc = null) =>
            new ExternalCommandData(new UIApplication(new UIDocument(doc ?? new Document())));
    }
}
