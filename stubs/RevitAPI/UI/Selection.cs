// Stand-in for Revit's API (Revit is not on this machine): what the user picks comes from picks
// queued beforehand; with none left a pick throws OperationCanceledException, as Esc does.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        private readonly Queue<IList<Element>> _picks = new Queue<IList<Element>>();
        private ICollection<ElementId> _selected = new List<ElementId>();

        /// <summary>Stand-in: queues what the user will pick next (one element, or several for PickObjects).</summary>
        public void QueuePick(params Element[] elements) => _picks.Enqueue(elements.ToList());

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, null);
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            // A click on an element the filter refuses does nothing: the next pick is taken.
            while (true)
            {
                var pick = NextPick();
                var element = pick.FirstOrDefault();
                if (element != null && (selectionFilter == null || selectionFilter.AllowElement(element)))
                    return new Reference(element);
            }
        }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            NextPick().Where(e => selectionFilter == null || selectionFilter.AllowElement(e)).Select(e => new Reference(e)).ToList();

        private IList<Element> NextPick()
        {
            if (_picks.Count == 0)
                throw new Exceptions.OperationCanceledException("O usuário cancelou a seleção.");
            return _picks.Dequeue();
        }

        public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds.ToList();
    }
}
