/*
 * Finishes a put-away of inventory-move pick details for a piece-location optimize adjustment. It
 * repoints the matching SKU replenishment settings to the put-away target location, clears the
 * settings that already pointed there, records a replenishment-setting adjustment for each change,
 * and advances the adjustment's flow steps. Exceute runs these steps in a fixed order, and they
 * share state through fields loaded by SetRelatedData. The move ID and target location are taken
 * from the first pick detail, and the adjustment DTOs take their SKU and owner from it as well.
 */
namespace SCM.WMS7.Service.Common.DataProcessor
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.Service.CommonModel;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj;
    using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow;
    using System.Collections.Generic;
    using System.Linq;
    using SCM.WMS7.Service.AnalysisOptimize.Enum;
    using SCM.WMS7.Service.AnalysisOptimize.SlottingAdj;

    public partial class PieceLocMovePutAwayAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PieceLocMovePutAwayAdditionalProcess(CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unity = unity;
            this.relatedData = unity.Resolve<CacheInvMoveRelatedData>();
            this.skuPieceLocOptimizeProcess = unity.Resolve<ISkuPieceLocOptimizeAdjService>();
            this.adjFlowProcessorFactory = unity.Resolve<ISkuPieceLocOptimizeAdjFlowProcessorFactory>();
        }
        private CacheInvMoveRelatedData relatedData;
        private inv_move order;
        private List<inv_move_pick_detail> pickDetails;
        private List<sku_replenishment> toLocSkuReplenishments;
        private List<sku_replenishment> skuReplenishments;
        private sku_piece_loc_optimize_adj adj;

        private ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeProcess;
        private ISkuPieceLocOptimizeAdjFlowProcessorFactory adjFlowProcessorFactory;
        private ISlottingAdjProcessService slottingAdj;

        public void Exceute(List<inv_move_pick_detail> data)
        {
            pickDetails = data;
            // Empty input returns before any lookup, since the later First() calls would throw on
            // an empty list.
            if (!data.Any()) return;
            SetRelatedData();
            // Adjustments are created before the LOC updates because
            // GenerateReplenishmentSettingAdjDto copies each setting's current LOC as the old
            // location. After UpdateSkuReplenishment runs, that value would already equal NEW_LOC.
            CreateSkuReplenishmentAdj();
            UpdateSkuReplenishment();
            UpdateToLocSkuReplenishment();
            UpdatePieceLocOrder();
        }

        private void SetRelatedData()
        {
            SetMoveInfo();
            SetPieceLocAdj();
            SetSkuReplenishment();
        }

        /// <summary>
        /// Fetched again on every access, using the first detail's TO_LOC.
        /// </summary>
        private location ToLocation => repo.GetByID<location>(pickDetails.First().TO_LOC);

        /// <summary>
        /// Slotting adjustments linked to the optimize adjustment through SLOTTING_EXTERNAL_ID,
        /// queried again on every access.
        /// </summary>
        private List<slotting_adj> SlottingAdjs => repo.GetByQuery<slotting_adj>(a => a.SLOTTING_EXTERNAL_ID == adj.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID);

        private void SetMoveInfo()
        {
            relatedData.Register(pickDetails.Select(a => a.MOVE_ID).Distinct().First(), null);
            order = relatedData.GetOrder();
        }

        private void SetSkuReplenishment()
        {
            List<string> skuIds = pickDetails.Select(a => a.SKU_ID).Distinct().ToList();
            List<string> ownerIds = pickDetails.Select(a => a.OWNER_ID).Distinct().ToList();
            // Settings to repoint: SKU and owner are matched independently, so any listed SKU
            // pairs with any listed owner. They are further limited to settings whose target
            // location usage equals the put-away location's usage.
            skuReplenishments = repo.GetByQuery<sku_replenishment>(a => skuIds.Contains(a.SKU_ID) && ownerIds.Contains(a.OWNER_ID) && a.TO_LOC_USAGE == ToLocation.LOC_USAGE_SC);
            // Settings whose LOC is already the target location; these are cleared later.
            toLocSkuReplenishments = repo.GetByQuery<sku_replenishment>(a => a.LOC == pickDetails.First().TO_LOC);
        }

        private void SetPieceLocAdj()
        {
            // The optimize adjustment is found by the move's external ID, and the DTOs reuse the
            // same ID as SKU_PIECE_LOC_OPTIMIZE_ADJ_ID.
            adj = skuPieceLocOptimizeProcess.Get(order?.EXTERNAL_MOVE_ID);
        }

        private void UpdatePieceLocOrder()
        {
            // The putaway-move step runs first, because UpdateReplenishmentSettingAdj reads the
            // execute status that step leaves.
            UpdatePutawayMove();
            UpdateReplenishmentSettingAdj();
        }

        private void UpdatePutawayMove()
        {
            adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.PutawayMove).Exceute(adj.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID);
        }

        private void UpdateReplenishmentSettingAdj()
        {
            ReplenishmentSettingAdjProcessor flowProcessor = adjFlowProcessorFactory.CreateProcess(SkuPieceLocOptimizeAdjStatus.ReplenishmentSettingAdj) as ReplenishmentSettingAdjProcessor;

            // The step counts as complete only when the adjustment has reached the putaway-move
            // status and no linked slotting adjustment is outside PutawayComplete or Close. With
            // no linked slotting adjustments, Any is false, so it also counts as complete.
            if (GetPutawayMoveStatus() != SkuPieceLocOptimizeAdjStatus.PutawayMove)
            {
                flowProcessor.SetIsComplate(false);
            }
            else
            {
                if (!SlottingAdjs.Any(a => !new List<int> { SlottingAdjStatus.PutawayComplete.Ordinal(), SlottingAdjStatus.Close.Ordinal() }.Contains(a.SLOTTING_ADJ_STATUS)))
                {
                    flowProcessor.SetIsComplate(true);
                }
                else
                {
                    flowProcessor.SetIsComplate(false);
                }
            }
            
            flowProcessor.Exceute(adj.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID);
        }

        /// <summary>
        /// 上架移动步骤执行后零拣位优化调整单的执行状态
        /// </summary>
        private int GetPutawayMoveStatus()
        {
            // Read again instead of using the cached adj, so the status reflects the step that
            // UpdatePutawayMove has just executed.
            return skuPieceLocOptimizeProcess.Get(adj.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID).EXECUTE_STATUS;
        }

        private void UpdateSkuReplenishment()
        {
            skuReplenishments.ForEach(a=> a.LOC = pickDetails.First().TO_LOC);
        }

        private void UpdateToLocSkuReplenishment()
        {
            // Settings that pointed at the target location lose their location, because the moved
            // SKU now takes it.
            toLocSkuReplenishments.ForEach(a => a.LOC = string.Empty);
        }

        private void CreateSkuReplenishmentAdj()
        {
            // Each repointed setting records its old LOC and the first detail's TO_LOC as the new
            // location.
            skuReplenishments.ForEach(a => skuPieceLocOptimizeProcess.CreateReplmentSettingAdj(GenerateReplenishmentSettingAdjDto(a, pickDetails.First().TO_LOC)));
            // Each cleared setting gets an adjustment whose new location is empty.
            toLocSkuReplenishments.ForEach(a => skuPieceLocOptimizeProcess.CreateReplmentSettingAdj(GenerateReplenishmentSettingAdjDto(a,string.Empty)));
        }

        private ReplenishmentSettingAdjEditDTO GenerateReplenishmentSettingAdjDto(sku_replenishment skuReplenishment, string newLoc)
        {
            ReplenishmentSettingAdjEditDTO dto = new ReplenishmentSettingAdjEditDTO();
            inv_move_pick_detail pickDetail = pickDetails.First();
            // Links the adjustment record to the optimize adjustment through the move's external
            // ID, while BUSINESS_ORDER_ID records the move itself.
            dto.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID = order.EXTERNAL_MOVE_ID;
            dto.LINE_ID = skuReplenishment.LINE_ID;
            dto.OWNER_ID = pickDetail.OWNER_ID;
            dto.SKU_ID = pickDetail.SKU_ID;
            dto.SKU_NAME = pickDetail.SKU_NAME;
            dto.LOC = skuReplenishment.LOC;
            dto.NEW_LOC = newLoc;
            dto.TRIGGER_ADJ_BUSINESS_TYPE = AdjBusinessType.MovePutaway.Code();
            dto.BUSINESS_ORDER_ID = order.MOVE_ID;
            return dto;
        }

    }
}
