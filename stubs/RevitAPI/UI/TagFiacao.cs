// Stand-in for Revit's API (Revit is not on this machine): picking a point, answered from points
// queued beforehand; with none left it throws OperationCanceledException, as Esc does.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly Queue<XYZ> _points = new Queue<XYZ>();

        /// <summary>Stand-in: queues the point the user will click next.</summary>
        public void QueuePoint(XYZ point) => _points.Enqueue(point);

        public XYZ PickPoint(string statusPrompt)
        {
            if (_points.Count == 0)
                throw new Exceptions.OperationCanceledException("O usuário cancelou a seleção.");
            return _points.Dequeue();
        }
    }
}
