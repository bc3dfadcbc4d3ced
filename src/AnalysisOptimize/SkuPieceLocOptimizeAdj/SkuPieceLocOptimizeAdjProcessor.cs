/*
 * Drives each stage of a location-optimisation adjustment order. For each stage it asks a factory
 * for the flow processor tied to a status, hands that processor the related-data cache and calls
 * Exceute or Cancel with the order id. Every flow processor gets the same relatedData instance, so
 * SetRelatedData changes what all later calls see. StartAnalysis and AnalysisComplate use the same
 * Analysis processor and differ only by its completion flag, and each cancel method reuses the
 * processor of its matching stage. The two Slotting-flow helpers register the id in the cache
 * themselves before reading its status.
 */
using Quantum.FrameWorkCore.CommonFunction.Extend;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>
    /// 商品料位优化调整处理器
    /// </summary>
    public class SkuPieceLocOptimizeAdjProcessor : ISkuPieceLocOptimizeAdjProcessor
    {
        /// <summary>
        /// In the code shown, this is used only to delete the Slotting status record in
        /// RemoveSlottingFlow.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        /// <summary>
        /// Cache of the order's details and status records. SetRelatedData can replace it, and it
        /// is forwarded to each flow processor.
        /// </summary>
        private SCM.WMS7.Service.Common.Cache.ISkuPieceLocOptimizeAdjRelatedData relatedData;
        private ISkuPieceLocOptimizeAdjFlowProcessorFactory adjFlowProcessorFactory;


        public SkuPieceLocOptimizeAdjProcessor(ISkuPieceLocOptimizeAdjFlowProcessorFactory adjFlowProcessorFactory, SCM.WMS7.Service.Common.Cache.ISkuPieceLocOptimizeAdjRelatedData relatedData, CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.adjFlowProcessorFactory = adjFlowProcessorFactory;
        }

        //商品料位优化调整明细
        private List<sku_piece_loc_optimize_adj_det> Details
        {
            // Reads through relatedData on each access; no list is kept here.
            get
            {
                return relatedData.GetDetails();
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id"></param>
        private void Init(string id)
        {
            // Registers the id with relatedData before its status records are read.
            relatedData.Register(id);
        }

        /// <summary>
        /// 设置订单相关信息
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelatedData(SCM.WMS7.Service.Common.Cache.ISkuPieceLocOptimizeAdjRelatedData relatedData)
        {
            // Replaces the injected cache for every later call, since each method reads this field
            // at the time it runs.
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 开始分析备货
        /// </summary>
        /// <param name="id"></param>
        public void StartAnalysis(string id)
        {
            // The as cast yields null if the factory's Analysis processor is not an
            // AnalysisProcessor, and the next line would then throw.
            var analysisProcessor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.Analysis) as AnalysisProcessor;
            // This flag is the only difference from AnalysisComplate, which passes true to the
            // same processor.
            analysisProcessor.SetIsComplate(false);
            analysisProcessor.SetRelatedData(relatedData);
            analysisProcessor.Exceute(id);
        }

        /// <summary>
        /// 完成分析备货
        /// </summary>
        /// <param name="id"></param>
        public void AnalysisComplate(string id)
        {
            var analysisProcessor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.Analysis) as AnalysisProcessor;
            analysisProcessor.SetIsComplate(true);
            analysisProcessor.SetRelatedData(relatedData);
            analysisProcessor.Exceute(id);
        }

        /// <summary>
        /// 生成调整单
        /// </summary>
        /// <param name="id"></param>
        public void Adj(string id)
        {
            var processor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.Adj);
            processor.SetRelatedData(relatedData);
            processor.Exceute(id);
        }

        /// <summary>
        /// 生成下架移动单
        /// </summary>
        /// <param name="id"></param>
        public void PutDownMove(string id)
        {
            var processor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.PutDownMove);
            processor.SetRelatedData(relatedData);
            processor.Exceute(id);
        }

        /// <summary>
        /// 生成上架移动单
        /// </summary>
        /// <param name="id"></param>
        public void PutawayMove(string id)
        {
            var processor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.PutawayMove);
            processor.SetRelatedData(relatedData);
            processor.Exceute(id);
        }

        /// <summary>
        /// 取消下架移动单
        /// </summary>
        /// <param name="id"></param>
        public void CancelPutDownMove(string id)
        {
            // Cancelling uses the same PutDownMove processor that creates the move, but calls
            // Cancel instead of Exceute.
            var processor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.PutDownMove);
            processor.SetRelatedData(relatedData);
            processor.Cancel(id);
        }

        /// <summary>
        /// 取消上架移动单
        /// </summary>
        /// <param name="id"></param>
        public void CancelPutawayMove(string id)
        {
            var processor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.PutawayMove);
            processor.SetRelatedData(relatedData);
            processor.Cancel(id);
        }

        /// <summary>
        /// 取消调整
        /// </summary>
        /// <param name="id"></param>
        public void CancelSlotting(string id)
        {
            // The Slotting processor handles both completing and cancelling the adjustment; the
            // choice depends on whether Exceute or Cancel is called.
            var processor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.Slotting);
            processor.SetRelatedData(relatedData);
            processor.Cancel(id);
        }

        /// <summary>
        /// 完成调整
        /// </summary>
        /// <param name="id"></param>
        public void Slotting(string id)
        {
            var processor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.Slotting);
            processor.SetRelatedData(relatedData);
            processor.Exceute(id);
        }

        /// <summary>
        /// 判断调单流程是否存在 (as the interface documents it): whether the order has its Slotting status record.
        /// </summary>
        public bool IsKeepSlottingFlow(string id)
        {
            // Init must run first so that the status lookup is made against this id's records.
            Init(id);
            return relatedData.GetStatus(SkuPieceLocOptimizeAdjStatus.Slotting) != null;
        }

        public void RemoveSlottingFlow(string id)
        {
            Init(id);
            var 完成调整记录 = relatedData.GetStatus(SkuPieceLocOptimizeAdjStatus.Slotting);
            // When the Slotting record is absent there is nothing to delete, so a repeated call
            // does nothing.
            if (完成调整记录 == null)
                return;
            repo.Delete(完成调整记录);
        }
    }
}
