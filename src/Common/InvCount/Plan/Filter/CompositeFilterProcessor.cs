/*
 * Runs a list of filter processors in sequence over count details, giving each the list the
 * previous one returned; subclasses set the order by calling Add.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Diagnostics.Tracing;

namespace SCM.WMS7.Service.Common.InvCount.Plan.Filter
{
    public class CompositeFilterProcessor : IFilterProcessor, IDataFilter<inv_count_detail>
    {
        private List<IFilterProcessor> processors;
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

        public List<inv_count_detail> Exceute(List<inv_count_detail> data)
        {
            foreach (var n in processors)
            {
                // Options are pushed just before each run, so SetOptions must be called on the
                // composite before Exceute; with none set, each processor gets null.
                n.SetOptions(options);
                data = n.Exceute(data);
            }

            return data;
        }
    }
}
