/*
 * Declares a processor that is handed shared ISkuPieceLocOptimizeAdjRelatedData through
 * SetRelatedData. It then runs id-keyed steps: starting and completing analysis, adjusting,
 * putdown and putaway moves, and slotting. Each of the last three steps has a matching cancel, and
 * there is also a check and a removal for the slotting flow.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    public interface ISkuPieceLocOptimizeAdjProcessor
    {
        void SetRelatedData(ISkuPieceLocOptimizeAdjRelatedData relatedData);
        void AnalysisComplate(string id);
        void Adj(string id);
        void PutDownMove(string id);
        void PutawayMove(string id);
        void StartAnalysis(string id);
        bool IsKeepSlottingFlow(string id);
        void RemoveSlottingFlow(string id);
        void Slotting(string id);

        void CancelSlotting(string id);
        void CancelPutDownMove(string id);
        void CancelPutawayMove(string id);
    }
}
