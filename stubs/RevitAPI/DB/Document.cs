// Stand-in for Revit's API (Revit is not on this machine): the document holds its elements in
// memory; creation calls add an element, Delete removes it.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private long _nextId = 1000;

        public Document() { Create = new Creation.Document(this); }

        public string Title { get; set; } = "Projeto";
        public View ActiveView { get; set; }
        public Creation.Document Create { get; }

        /// <summary>Stand-in: every element the document holds, in the order they were added.</summary>
        public IEnumerable<Element> Elements => _elements.Values;

        /// <summary>Stand-in: the name of the open transaction, or null when none is open.</summary>
        public string OpenTransaction { get; internal set; }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id, out var e) ? e : null;

        public Element GetElement(Reference reference) =>
            reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Stand-in: puts an element in the document and gives it a new id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id] = element;
            return element;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            var deleted = new List<ElementId>();
            if (id == null || !_elements.Remove(id))
                return deleted;
            deleted.Add(id);
            // Elements that belong to the deleted one (a tag's host, a view's own items) go with it.
            foreach (var dependent in _elements.Values.Where(e => e.OwnerViewId == id || (e as IndependentTag)?.TaggedId == id).ToList())
                deleted.AddRange(Delete(dependent.Id));
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var deleted = new List<ElementId>();
            foreach (var id in ids.ToList())
                deleted.AddRange(Delete(id));
            return deleted;
        }

        public void Regenerate() { }
    }

    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Stand-in: the document's creation calls; each adds an element.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }
    }
}
