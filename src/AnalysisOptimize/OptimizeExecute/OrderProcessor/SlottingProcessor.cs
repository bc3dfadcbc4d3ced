/*
 * Links a piece-location optimize adjustment order to a slotting adjustment order, but only when
 * the adjustment has a Slotting status. Process pairs each replenishment row that has no inventory
 * with the adjustment detail for the same owner and SKU. It creates one slotting order with a
 * detail per pair, then an SKU outbound analysis whose id it stores on the cached slotting order.
 * Cancel looks up the slotting order by its external id and deletes it and its details.
 * Throughout, a detail's owner is SKU_OWNER_ID, falling back to OWNER_ID when that is null or
 * empty.
 */
using AutoMapper;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis;
using SCM.WMS7.Service.AnalysisOptimize.SlottingAdj;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute.OrderProcessor
{
    public class SlottingProcessor : IOrderProcessor
    {
        private ISkuOutboundAnalysisService skuOutboundAnalysisService;
        private ISlottingAdjProcessService slottingAdjProcessService;
        private CacheSlottingAdjRelatedData slottingAdjRelatedData;
        private ISkuPieceLocOptimizeAdjRelatedData relatedData;
        private ISlottingAdjRepository adjRepository;
        private CacheOwnerInfo cacheOwnerInfo;
        private CacheLocationData cacheLocation;
        public SlottingProcessor(
            ISlottingAdjProcessService slottingAdjProcessService,
            ISkuPieceLocOptimizeAdjRelatedData relatedData,
            CacheOwnerInfo cacheOwnerInfo,
            CacheLocationData cacheLocation,
            CacheSlottingAdjRelatedData slottingAdjRelatedData,
            ISlottingAdjRepository adjRepository,
            ISkuOutboundAnalysisService skuOutboundAnalysisService)
        {
            this.relatedData = relatedData;
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.slottingAdjProcessService = slottingAdjProcessService;
            this.cacheLocation = cacheLocation;
            this.slottingAdjRelatedData = slottingAdjRelatedData;
            this.adjRepository = adjRepository;
            this.skuOutboundAnalysisService = skuOutboundAnalysisService;
        }

        /// <summary>
        /// 取消优化
        /// </summary>
        public void Cancel()
        {
            // With no Slotting status there is nothing to cancel, so the call does nothing.
            if (!IsExistSlottingFlow())
            {
                return;
            }

            // The null-conditional yields a null id when no slotting order has this external id;
            // that null is still passed on.
            var slottingAdjId = adjRepository.Get(g => g.SLOTTING_EXTERNAL_ID == relatedData.OrderId)?.SLOTTING_ADJ_ID;
            slottingAdjProcessService.Init(slottingAdjId);
            //这一步必需要做，不然后续删除SKU使用规则会报错
            slottingAdjRelatedData.Register(slottingAdjId);
            //删除单据
            slottingAdjProcessService.Delete();
            // The details come from the cache registered just above, so Register must run before
            // this loop.
            foreach (var item in slottingAdjRelatedData.GetDetails())
            {
                slottingAdjProcessService.DeleteDetail(item.GUID);
            }
        }

        public void Process(List<SkuRepInvDTO> skuRepInvs, int groupCount)
        {
            if (!IsExistSlottingFlow())
            {
                return;
            }

            // Only rows without inventory that match an adjustment detail are kept; rows with
            // inventory go to the move processor.
            var processData = GenerateProcessData(skuRepInvs);
            if (processData.IsEmpty())
            {
                return;
            }

            var data = GenerateSlottingProcessData(processData);
            //创建优化调整单
            var slottingAdjId = slottingAdjProcessService.Create(data.order);
            // Refreshing right after Create loads the new order into the cache before its details
            // are added.
            slottingAdjRelatedData.Refresh(slottingAdjId);
            foreach (var item in data.details)
            {
                // The id is known only after Create returns, so each detail is stamped with it
                // here.
                item.SLOTTING_ADJ_ID = slottingAdjId;
                slottingAdjProcessService.CreateDetail(item);
            }
            //这一步必需要做，不然后续生成库存分布图会报错
            slottingAdjRelatedData.Refresh(slottingAdjId);
            
            // Runs after the last Refresh, because it writes the analysis id onto the order object
            // returned by GetOrder.
            CreateSkuOutboundAnalysisAsync(data.order);
        }

        private void CreateSkuOutboundAnalysisAsync(SlottingAdjEditDTO slotting)
        {
            var dto = GenerateSkuOutboundData(slotting);
            var analysisId = skuOutboundAnalysisService.Create(dto);
            slottingAdjRelatedData.GetOrder().SKU_OUTBOUND_ANALYSIS_ID = analysisId;
        }

        private SkuOutboundAnalysisEditDTO GenerateSkuOutboundData(SlottingAdjEditDTO slotting)
        {
            // Area and zone come from the slotting order; the time ranges and location usages are
            // fixed literals.
            return new SkuOutboundAnalysisEditDTO()
            {
                AREA_ID = slotting.AREA_ID,
                ZONE_ID = slotting.ZONE_ID,
                INBOUND_TIME_RANGE = "360",
                PICK_TIME_RANGE = "21,30,60,7,90",
                LOC_USAGE_SC = "PieceLoc,CaseLoc,CasePieceLoc"
            };
        }

        /// <summary>
        /// 是否存在优化流程
        /// </summary>
        /// <returns></returns>
        private bool IsExistSlottingFlow()
        {
            return relatedData.GetStatus(SkuPieceLocOptimizeAdjStatus.Slotting) != null;
        }

        private List<SkuPieceLocOptimizeAdjDetSkuRepInvDTO> GenerateProcessData(List<SkuRepInvDTO> skuRepInvs)
        {
            // The keys combine the effective owner and SKU; two details sharing both make
            // ToDictionary throw an ArgumentException.
            var details = relatedData.GetDetails().ToDictionary(g=> 
            {
                var ownerId = string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID: g.SKU_OWNER_ID;
                return CommonMethod.GenerateUniqueKey(ownerId, g.SKU_ID);
            }, v=> v);
            // For example, a row for owner O and SKU S with null Invs is kept only when some
            // detail resolves to O and S.
            return (from w in skuRepInvs
                    where w.Invs == null && details.ContainsKey(CommonMethod.GenerateUniqueKey(w.OwnerId, w.SkuId))
                    select new SkuPieceLocOptimizeAdjDetSkuRepInvDTO()
                    {
                        SkuRepInv = w,
                        Detail = details[CommonMethod.GenerateUniqueKey(w.OwnerId, w.SkuId)]
                    }).ToList();
        }

        private (SlottingAdjEditDTO order, List<SlottingAdjDetailEditDTO> details) GenerateSlottingProcessData(List<SkuPieceLocOptimizeAdjDetSkuRepInvDTO> processData)
        {
            // The slotting order copies fields from the adjustment order and records its id as
            // SLOTTING_EXTERNAL_ID, which Cancel later matches on.
            SlottingAdjEditDTO order = Mapper.Map<SlottingAdjEditDTO>(relatedData.GetOrder());
            order.SLOTTING_ADJ_REASON = SlottingAdjReason.PieceLocOptimizeAsyn.OrdinalCode();
            order.SLOTTING_EXTERNAL_ID = relatedData.OrderId;
            
            // Loads SKU rules and locations in bulk first, so the per-item cache lookups in the
            // loop are served from loaded data.
            PreLoadData(processData);

            List<SlottingAdjDetailEditDTO> details = new List<SlottingAdjDetailEditDTO>();
            foreach (var item in processData)
            {
                var ownerId = string.IsNullOrEmpty(item.Detail.SKU_OWNER_ID) ? item.Detail.OWNER_ID : item.Detail.SKU_OWNER_ID;
                SlottingAdjDetailEditDTO detail = Mapper.Map<SlottingAdjDetailEditDTO>(item.Detail);
                // ABC stays null when the owner has no SKU rule for this SKU.
                detail.ABC = cacheOwnerInfo.GetSkuRule(ownerId, item.Detail.SKU_ID)?.ABC;
                // The location comes from the replenishment row, not the adjustment detail, and
                // its usage and ABC class are copied from the cached location.
                detail.LOC = item.SkuRepInv.SkuRep.LOC;
                var location = cacheLocation.GetLocation(item.SkuRepInv.SkuRep.LOC);
                detail.LOC_USAGE_SC = location.LOC_USAGE_SC;
                detail.LOC_ABC_SC = location.LOC_ABC_SC;
                details.Add(detail);
            }

            return (order, details);
        }

        private void PreLoadData(List<SkuPieceLocOptimizeAdjDetSkuRepInvDTO> details)
        {
            foreach (var item in details.GroupBy(s=>
            {
                return string.IsNullOrEmpty(s.Detail.SKU_OWNER_ID) ? s.Detail.OWNER_ID : s.Detail.SKU_OWNER_ID;
            }))
            {
                // SKU rules are requested once per effective owner, with each SKU listed only
                // once.
                cacheOwnerInfo.AddSkuRules(item.Key,item.Select(s=>s.Detail.SKU_ID).Distinct().ToArray());
            }

            cacheLocation.RegisterIds(details.Select(s => s.SkuRepInv.SkuRep.LOC).Distinct().ToList());
        }

        /// <summary>
        /// Pairs an adjustment detail with the replenishment row that matched it on owner and SKU.
        /// </summary>
        private class SkuPieceLocOptimizeAdjDetSkuRepInvDTO
        {
            public sku_piece_loc_optimize_adj_det Detail { get; set; }
            public SkuRepInvDTO SkuRepInv { get; set; }
        }
    }
}
