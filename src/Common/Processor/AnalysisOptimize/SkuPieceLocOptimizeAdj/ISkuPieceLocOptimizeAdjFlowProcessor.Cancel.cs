/*
 * Step-numbered flow processor for SKU piece location optimize adjustment that can cancel by id
 * and receives related data through SetRelatedData.
 */
using SCM.WMS7.Common.Tools;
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
