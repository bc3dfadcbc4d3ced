/*
 * Runs a chain of filters over count detail rows in the order they were registered. Subclasses
 * register filters through Add; each filter receives the shared options and then the previous
 * filter's output. With no filters registered, the input list is returned unchanged.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.InvCount.Plan.Filter
{
    public class CompositeFilterProcessor : IFilterProcessor, IDataFilter<inv_count_detail>
    {
        /// <summary>
        /// Filled by subclasses through Add; the order of this list is the order in which the
        /// filters run.
        /// </summary>
        private List<IFilterProcessor> processors;
        /// <summary>
        /// Stays null until SetOptions is called, and each filter then receives that null.
        /// </summary>
        private InvCountPlanOptions options;

        public CompositeFilterProcessor()
        {
            processors = new List<IFilterProcessor>();
        }

        public void SetOptions(InvCountPlanOptions options)
        {
            this.options = options;
        }

        protected void Add(IFilterProcessor processor)
        {
            processors.Add(processor);
        }

        /// <summary>
        /// Options are pushed into a filter just before it runs, so options set after construction
        /// still reach filters added earlier.
        /// </summary>
        public List<inv_count_detail> Exceute(List<inv_count_detail> data)
        {
            foreach (var processor in processors)
            {
                processor.SetOptions(options);
                data = processor.Exceute(data);
            }
            return data;
        }
    }
}
