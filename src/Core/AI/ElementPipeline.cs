using System.Collections.Generic;
using System.Linq;

namespace Telmeria.Sysatia.Sync.AI
{
    /// <summary>
    /// A stage of the producer's pipeline: gives the changes that go on for one change.
    /// </summary>
    public interface IPipelineElement
    {
        IEnumerable<Change> ProcessChange(Change ch);
    }

    /// <summary>
    /// Feeds changes through its elements, in order.
    /// </summary>
    internal class ElementPipeline
    {
        private readonly List<IPipelineElement> _elements = new List<IPipelineElement>();

        public void AddElement(IPipelineElement element)
        {
            _elements.Add(element);
        }

        /// <summary>
        /// Every stage is enumerated fully, since several elements act only when enumerated.
        /// </summary>
        /// <returns>true when any change came out of the last element.</returns>
        public bool PushChanges(IEnumerable<Change> changes)
        {
            List<Change> current = changes.ToList();
            foreach (var element in _elements)
                current = current.SelectMany(element.ProcessChange).ToList();
            return current.Count > 0;
        }
    }
}
