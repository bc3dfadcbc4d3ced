/*
 * Groups preloaders so they can be run as one. PreLoad calls each child in the order the children
 * were added. Children may themselves be composites.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public class CompositePreLoadProcessor : IPreLoadProcessor
    {
        private List<IPreLoadProcessor> preLoadProcessors;

        public CompositePreLoadProcessor()
        {
            this.preLoadProcessors = new List<IPreLoadProcessor>();
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers can inspect it and filter it by
        /// interface.
        /// </summary>
        public List<IPreLoadProcessor> PreLoadProcessors { get { return this.preLoadProcessors; } }

        public void Add(IPreLoadProcessor preLoadProcessor)
        {
            this.preLoadProcessors.Add(preLoadProcessor);
        }

        public void PreLoad()
        {
            foreach (var item in this.preLoadProcessors)
            {
                item.PreLoad();
            }
        }
    }
}
