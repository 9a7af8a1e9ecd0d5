// Stand-in for Revit's API (Revit is not on this machine): what Revit hands a command, and the
// application and document the user works in.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class ElementSet { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    public enum TaskDialogResult { Close }

    public static partial class TaskDialog
    {
        /// <summary>Stand-in: writes the title and text to standard output.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[{title}] {mainInstruction}");
            return TaskDialogResult.Close;
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending }

    /// <summary>
    /// Stand-in: Raise queues the handler as Revit does; Revit runs it when it is idle, which
    /// here is <see cref="RunPending"/>.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (Pending)
            {
                if (Pending.Contains(this)) return ExternalEventRequest.Pending;
                Pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        /// <summary>Stand-in: runs every raised handler once, as Revit does when it is idle.</summary>
        public static int RunPending(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Pending) { due = new List<ExternalEvent>(Pending); Pending.Clear(); }
            foreach (var e in due) e._handler.Execute(app);
            return due.Count;
        }

        public void Dispose() { lock (Pending) Pending.Remove(this); }
    }
}
