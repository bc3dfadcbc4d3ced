/*
 * Runs or cancels a SKU piece-location optimisation adjustment order, identified by the id given
 * to Init and read through relatedData. Execute checks that the order and its detail lines exist
 * and that the order is in Adj status. It then hands every processor, move orders first and
 * slotting second, the per-detail replenishment and inventory list together with groupCount, and
 * commits through AppServiceCommon.Commit. The callback passed to Commit reviews and executes the
 * outbound analysis linked to the order. Cancel does the same existence checks but no status
 * check, then calls Cancel on each processor in the same order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ORM;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute.OrderProcessor;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Linq;
using QFC = Quantum.FrameWorkCore;
using QFCT = Quantum.FrameWorkCore.CommonTools;
using System.Data;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute
{
    public partial class OptimizeExecuteProcessor : AppServiceBase
    {
        CrudRepositoryBase repo;
        ISkuPieceLocOptimizeAdjRelatedData relatedData;

        public OptimizeExecuteProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<ISkuPieceLocOptimizeAdjRelatedData>();
        }

        #region 字段

        /// <summary>
        /// Order and Details are fetched from relatedData on every access, so they reflect whatever
        /// order was registered in Init.
        /// </summary>
        sku_piece_loc_optimize_adj Order => relatedData.GetOrder();
        List<sku_piece_loc_optimize_adj_det> Details => relatedData.GetDetails();
        /// <summary>
        /// Stays 0 unless Init receives a value, and is passed unchanged to every processor.
        /// </summary>
        int groupCount;
        List<SkuRepInvDTO> skuRepInvs;
        /// <summary>
        /// Built on first access and cached for the life of this instance; an empty result is
        /// cached too, because only null triggers a rebuild.
        /// </summary>
        List<SkuRepInvDTO> SkuRepInvs
        {
            get
            {
                if (skuRepInvs == null)
                {
                    skuRepInvs = BuildSkuRepInvs();
                }
                return skuRepInvs;
            }
        }

        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="groupCount">每组数量,</param>
        public void Init(string orderId, int? groupCount = null)
        {
            // Init must run before Execute or Cancel, because the checks and the callback read
            // Order, Details and OrderId from relatedData.
            relatedData.Register(orderId);
            if (groupCount.HasValue)
            {
                this.groupCount = groupCount.Value;
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Execute()
        {
            Validate();
            UnitOfWorkWrap.ProhibitCommit();
            var orderProcessors = GetOrderProcessors();
            foreach (var orderProcessor in orderProcessors)
            {
                orderProcessor.Process(SkuRepInvs, groupCount);
            }
            // The order id is read inside the callback, so it is taken from relatedData when
            // Commit runs the callback.
            AppServiceCommon.Commit(this, () =>
            {
                var orderId = relatedData.OrderId;
                SkuOutboundAnalysisExecuteAsync(orderId);
            });
        }
        /// <summary>
        /// 进行SkuOutboundAnalysis的ReviewAsPossible和Execute
        /// </summary>
        /// <param name="orderId"></param>
        private void SkuOutboundAnalysisExecuteAsync(string orderId)
        {
            // Finds the slotting adjustment whose external id equals this order id; with no match,
            // nothing further happens.
            var slotting = repo.Get<slotting_adj>(a => a.SLOTTING_EXTERNAL_ID == orderId, false);
            var skuOutboundAnalysisAppService = Unity.Resolve<SkuOutboundAnalysisAppService>();
            if (slotting == null) return;
            // The analysis is reviewed first and then executed, both by the same
            // SKU_OUTBOUND_ANALYSIS_ID.
            skuOutboundAnalysisAppService.ReviewAsPossible(new List<string> { slotting.SKU_OUTBOUND_ANALYSIS_ID });
            skuOutboundAnalysisAppService.Execute(slotting.SKU_OUTBOUND_ANALYSIS_ID);
        }
        /// <summary>
        /// 取消执行
        /// </summary>
        public void Cancel()
        {
            CancelValidate();
            UnitOfWorkWrap.ProhibitCommit();
            var orderProcessors = GetOrderProcessors();
            foreach (var orderProcessor in orderProcessors)
            {
                orderProcessor.Cancel();
            }
            AppServiceCommon.Commit(this);
        }

        List<IOrderProcessor> GetOrderProcessors()
        {
            // A fresh list is resolved on each call; the list order sets the order in which
            // processors run and cancel.
            return new List<IOrderProcessor>
            {
               Unity.Resolve<MoveOrderProcessor>(),
               Unity.Resolve<SlottingProcessor>()
            };
        }
        /// <summary>
        /// Emits one entry per detail line whose owner and SKU have a replenishment setting with a
        /// non-empty LOC. For example, two detail lines for owner O1 and SKU S1 give two entries
        /// that share one setting. A line for S1 under owner O2 gives no entry if only O1 has a
        /// setting.
        /// </summary>
        List<SkuRepInvDTO> BuildSkuRepInvs()
        {
            List<SkuRepInvDTO> result = new List<SkuRepInvDTO>();
            var skuIds = Details.Select(x => x.SKU_ID).Distinct().ToList();
            // The query filters by SKU only; grouping by owner and SKU and taking the first row
            // gives one setting per pair.
            Dictionary<string, sku_replenishment> skuReps = repo.GetByQuery<sku_replenishment>(x => skuIds.Contains(x.SKU_ID) && !string.IsNullOrEmpty(x.LOC), true, true)
                .GroupBy(x => new { x.OWNER_ID, x.SKU_ID })
                .ToDictionary(x => CommonMethod.GenerateUniqueKey(new string[] { x.Key.OWNER_ID, x.Key.SKU_ID }), x => x.First());
            if (!skuReps.Any())
            {
                return result;
            }
            foreach (var item in Details)
            {
                var skuRep = skuReps.GetValueOrDefault(CommonMethod.GenerateUniqueKey(new string[] { item.OWNER_ID, item.SKU_ID }));
                if (skuRep != null)
                {
                    result.Add(new SkuRepInvDTO { OwnerId = item.OWNER_ID, SkuId = item.SKU_ID, SkuRep = skuRep });
                }
            }
            var locIds = result.Select(x => x.SkuRep.LOC).Distinct().ToList();
            // Only inventory rows with positive quantity at those locations count; they are
            // grouped by owner, SKU and location, so another owner's stock at the same LOC is not
            // attached.
            var invs = repo.GetByQuery<vinventory>(x => locIds.Contains(x.LOC) && x.INV_QTY > 0, true, true)
                .GroupBy(x => CommonMethod.GenerateUniqueKey(new string[] { x.OWNER_ID, x.SKU_ID, x.LOC }))
                .ToDictionary(x => x.Key, x => x.ToList());
            if (!invs.Any())
            {
                // Returning here leaves every Invs null, the same as an entry whose key finds no
                // inventory group.
                return result;
            }
            foreach (var item in result)
            {
                item.Invs = invs.GetValueOrDefault(CommonMethod.GenerateUniqueKey(new string[] { item.OwnerId, item.SkuId, item.SkuRep.LOC }));
            }
            return result;
        }
        #region 验证
        /// <summary>
        /// 执行验证
        /// </summary>
        void Validate()
        {
            CheckOrderExist();
            CheckDetailExist();

            CheckStatusIsAdj();
        }
        /// <summary>
        /// 取消执行验证
        /// </summary>
        void CancelValidate()
        {
            CheckOrderExist();
            CheckDetailExist();
        }
        void CheckOrderExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R($"调整单{relatedData.OrderId}不存在或已删除"));
            }
        }
        void CheckDetailExist()
        {
            if (!Details.Any())
            {
                throw new BusinessException(C.R($"调整单{relatedData.OrderId}明细不存在或已删除"));
            }
        }
        void CheckStatusIsAdj()
        {
            // Only the Adj status may execute; any other status rejects the whole run before any
            // processor starts.
            if (Order.EXECUTE_STATUS != SkuPieceLocOptimizeAdjStatus.Adj)
            {
                throw new BusinessException(C.R($"调整单{relatedData.OrderId}非【货品ABC调整】状态，不允许执行"));
            }
        }
        #endregion

        /// <summary>
        /// Accepts only the three partial statuses: part putaway move, part slotting and part
        /// put-down move.
        /// </summary>
        private void CheckStatusIsComplate()
        {
            if (Order.EXECUTE_STATUS.IsNotIn(new int[]
            {
                SkuPieceLocOptimizeAdjStatus.PartPutawayMove,
                SkuPieceLocOptimizeAdjStatus.PartSlotting,
                SkuPieceLocOptimizeAdjStatus.PartPutDownMove,
            }))
            {
                throw new BusinessException(C.R("调整单" + relatedData.OrderId + "非【部分下架,部分上架,部分Slotting】状态，不允许执行"));
            }
        }

        private void CheckSkuReplenishmentExist()
        {
            // Reading SkuRepInvs builds and caches the list if it has not been built yet.
            if(!SkuRepInvs.Any())
            {
                throw new BusinessException(C.R("补货设置没有维护或补货设置货位代码为空"));
            }
        }
    }

    /// <summary>
    /// Pairs one detail line's owner and SKU with its replenishment setting and the positive
    /// inventory at that setting's LOC; Invs may be null.
    /// </summary>
    public class SkuRepInvDTO
    {
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public sku_replenishment SkuRep { get; set; }
        public List<vinventory> Invs { get; set; }
    }
}
