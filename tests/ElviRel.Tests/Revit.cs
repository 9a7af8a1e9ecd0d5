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

        /// <summary>Runs a command as Revit does; what its dialogs said comes back in shown.</summary>
        public static Result Run(IExternalCommand command, ExternalCommandData session, out string shown)
        {
            var output = new System.IO.StringWriter();
            var old = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                string message = null;
                return command.Execute(session, ref message, new ElementSet());
            }
            finally
            {
                System.Console.SetOut(old);
                shown = output.ToString();
            }
        }
    }
}
