/*
 * Flow step of the SkuPieceLocOptimizeAdj process. It is identified by Step, fed through
 * SetRelatedData, and can be cancelled by id.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    public interface ISkuPieceLocOptimizeAdjFlowProcessor : IFlowProcessor
    {
        int Step { get; }

        void Cancel(string id);

        void SetRelatedData(ISkuPieceLocOptimizeAdjRelatedData relateData);
    }
}
