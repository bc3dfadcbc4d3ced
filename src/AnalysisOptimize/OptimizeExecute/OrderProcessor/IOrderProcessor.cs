/*
 * Process takes a list of SkuRepInvDTO plus a group count; Cancel takes no arguments.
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
