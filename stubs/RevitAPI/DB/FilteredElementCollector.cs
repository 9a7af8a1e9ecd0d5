// Stand-in for Revit's API (Revit is not on this machine): really filters what the in-memory
// document holds, by class, category, view and element types or not.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _items = document.Elements
                .Where(e => !e.IsElementType && !(e is View))
                .Where(e => e.OwnerViewId == viewId
                    || (e.OwnerViewId == ElementId.InvalidElementId && (e.VisibleInViews.Count == 0 || e.VisibleInViews.Contains(viewId))))
                .ToList();
        }

        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType).ToList(); return this; }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _items = _items.Where(e => e.Category != null && e.Category.BuiltInCategory == category).ToList();
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !e.IsElementType).ToList(); return this; }

        /// <summary>
        /// Returns everything even when no filter was applied; Revit throws when an unfiltered
        /// collector is read.
        /// </summary>
        public IList<Element> ToElements() => _items.ToList();

        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
