/*
 * Declares a processor that takes a list of SkuRepInvDTO entries with a group count, and that can
 * be cancelled.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute.OrderProcessor
{
    public interface IOrderProcessor
    {
        void Process(List<SkuRepInvDTO> skuRepInvs, int groupCount);
        void Cancel();
    }
}
