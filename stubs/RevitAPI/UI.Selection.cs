// Stand-in for the host's API (Autodesk.Revit.UI.Selection): the user's selection and picks. A pick takes the
// next answer that the caller queued; with none queued it throws OperationCanceledException, as when the user
// presses Esc. An element the pick's filter refuses cannot be picked and is passed over.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element element);

        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document document;
        private List<ElementId> selected = new List<ElementId>();

        internal Selection(Document document) { this.document = document; }

        /// <summary>The answers the user would give to the next picks, in order.</summary>
        public Queue<Reference> QueuedPicks { get; } = new Queue<Reference>();

        /// <summary>The answers to the next multi-element picks, in order.</summary>
        public Queue<IList<Reference>> QueuedMultiPicks { get; } = new Queue<IList<Reference>>();

        public ICollection<ElementId> GetElementIds() => selected.Where(id => document.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> ids) { selected = ids.ToList(); }

        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt)
        {
            while (QueuedPicks.Count > 0)
            {
                Reference reference = QueuedPicks.Dequeue();
                if (Allowed(reference, filter)) return reference;
            }
            throw new Exceptions.OperationCanceledException();
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt) =>
            PickObjects(objectType, filter, statusPrompt, new List<Reference>());

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt, IList<Reference> preSelected)
        {
            if (QueuedMultiPicks.Count == 0) throw new Exceptions.OperationCanceledException();
            return QueuedMultiPicks.Dequeue().Where(r => Allowed(r, filter)).ToList();
        }

        private bool Allowed(Reference reference, ISelectionFilter filter)
        {
            Element element = document.GetElement(reference);
            return element != null && (filter == null || filter.AllowElement(element));
        }
    }
}
