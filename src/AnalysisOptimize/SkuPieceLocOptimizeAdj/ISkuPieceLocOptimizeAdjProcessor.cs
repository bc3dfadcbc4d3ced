using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>
    /// 拣位优化调整单处理服务
    /// </summary>
    public interface ISkuPieceLocOptimizeAdjProcessor
    {
        /// <summary>
        /// Must be set before the processing steps below, which read related data through it.
        /// </summary>
        void SetRelatedData(ISkuPieceLocOptimizeAdjRelatedData relatedData);
        /// <summary>
        /// 根据明细的变更生成某类调单
        /// </summary>
        void AnalysisComplate(string id);
        /// <summary>
        /// 确认调单
        /// </summary>
        /// <param name="id"></param>
        void Adj(string id);
        /// <summary>
        /// 创建下架任务
        /// </summary>
        /// <param name="id"></param>
        void PutDownMove(string id);
        /// <summary>
        /// 创建上架任务
        /// </summary>
        /// <param name="id"></param>
        void PutawayMove(string id);
        /// <summary>
        /// 开始分析执行
        /// </summary>
        /// <param name="id"></param>
        void StartAnalysis(string id);
        /// <summary>
        /// 判断调单流程是否存在
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        bool IsKeepSlottingFlow(string id);
        /// <summary>
        /// 移除调整流程
        /// </summary>
        /// <param name="id"></param>
        void RemoveSlottingFlow(string id);
        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="id"></param>
        void Slotting(string id);
        /// <summary>
        /// 取消调整
        /// </summary>
        /// <param name="id"></param>
        void CancelSlotting(string id);
        /// <summary>
        /// 取消移动下架任务
        /// </summary>
        /// <param name="id"></param>
        void CancelPutDownMove(string id);
        /// <summary>
        /// 取消移动上架任务
        /// </summary>
        /// <param name="id"></param>
        void CancelPutawayMove(string id);
    }
}
