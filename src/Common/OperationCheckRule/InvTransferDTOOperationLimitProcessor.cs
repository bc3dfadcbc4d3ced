/*
 * Builds snapshots of inventory-transfer orders for the operation-limit checks and maps rows that
 * fail a check back to transfer IDs. GetData fills the transfer cache and the lot cache once for
 * the whole ID batch. It then builds one InvTransferOperationDTO per ID, holding the order, its
 * pick lines and their lot attributes. GetUnPassCalibrationIds chooses a filter by table name. Lot
 * failures are turned into transfer IDs through the cached pick lines, so it relies on the cache
 * state that GetData left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    /// <summary>
    /// 转储确认限制处理
    /// </summary>
    public class InvTransferDTOOperationLimitProcessor :
        OperationLimitAbstratorProcessor<InvTransferOperationDTO>
    {
        public InvTransferDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, SCM.WMS7.DTO.Other.OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this._invTransferRelatedData = unity.Resolve<CacheInvTransferRelatedData>();
            this._lotRelatedData = unity.Resolve<CacheLotData>();
        }

        private CacheInvTransferRelatedData _invTransferRelatedData;
        private CacheLotData _lotRelatedData;
        protected override string IdField => "TRANSFER_ID";

        protected override List<InvTransferOperationDTO>
            GetData(List<string> ids)
        {
            //填充缓存
            var picks =new List<inv_transfer_pick_detail>();
            // One Fill call covers all ids. The lot IDs below are read from picks after this call,
            // so an empty picks list means no lot cache is loaded.
            this._invTransferRelatedData.Fill(ids, 
                                             new List<inv_transfer>(), 
                                             null, 
                                             null, 
                                             picks,
                                             null);
            var lotIds = picks.Select(x => x.LOT).Distinct().ToList();
            // The lot cache is set up only when at least one lot exists; GetLots later still runs
            // with an empty lot list.
            if (!lotIds.IsEmpty())
            {
                this._lotRelatedData.Init(lotIds);
            }

            return ids.Select
                (orderId =>
                {
                    // GetOrder and BuildOrderDTO take no order id, so Register must run for this
                    // orderId before them on each pass.
                    this._invTransferRelatedData.Register(orderId, 
                        null, 
                        null);
                    // Pick lines come from the shared cache and are narrowed to this order. For
                    // example, with picks for T1 and T2, only T1's lines remain when orderId is
                    // T1.
                    var fillPicks = this._invTransferRelatedData.GetPicks().Where(x => x.TRANSFER_ID == orderId).ToList();
                    var fillPickLots = fillPicks.Select(x => x.LOT).Distinct().ToList();
                    var obj = new InvTransferOperationDTO
                    {
                        TRANSFER_ID = orderId,
                        OWNER_ID = _invTransferRelatedData.GetOrder().OWNER_ID,
                        INV_TRANSFER = _invTransferRelatedData.BuildOrderDTO(),
                        INV_TRANSFER_PICK_DETAIL = WmsAutoMapper.Mapper.Map<List<inv_transfer_pick_detail>, List<InvTransferPickDetailQueryDTO>>(fillPicks, new List<InvTransferPickDetailQueryDTO>()),
                        LOT_ATTRIBUTE = WmsAutoMapper.Mapper.Map<List<lot_attribute>, List<LotAttributeQueryDTO>>(this._lotRelatedData.GetLots(fillPickLots), new List<LotAttributeQueryDTO>()),
                    };
                    return obj;
                }).ToList();
        }
        protected override List<string> GetUnPassCalibrationIds
            (IEnumerable<InvTransferOperationDTO> datas,
                string tableName,
                QueryModel conditions)
        {
            var result = new List<string>();
            if (tableName == "INV_TRANSFER")
            {
                result = this.GetFilterIds<InvTransferEditDTO>(datas, tableName, conditions, false, null);
            }
            else if (tableName == "INV_TRANSFER_PICK_DETAIL")
            {
                result = this.GetFilterIds<InvTransferPickDetailQueryDTO>(datas, tableName, conditions, true, null);
            }
            else if (tableName == "LOT_ATTRIBUTE")
            {
                // Lot-attribute rules apply only to these two operations; any other operation gets
                // an empty result.
                if (new List<string> { "InvTransferConfirm", "InvTransferCancelAllocate" }.Contains(this.operation ) == false)
                {
                    return result;
                }
                //LOT集合
                var lots = this.GetFilterIds<LotAttributeQueryDTO>(datas, tableName, conditions, true, "LOT");
                if (!lots.IsEmpty())
                {
                    // Failing lots map back to transfer IDs through every cached pick line. For
                    // example, lots [L1] with picks (T1,L1), (T2,L1), (T1,L2) give [T1, T2].
                    result =
                    this._invTransferRelatedData.GetAllPicks()
                        .Where(x => lots.Contains(x.LOT))
                        .Select(x => x.TRANSFER_ID).Distinct().ToList();
                }
            }
            // Any table name other than the three above returns an empty list.
            return result;
        }
    }
}
