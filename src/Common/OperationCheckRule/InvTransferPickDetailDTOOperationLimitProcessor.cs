/*
 * Builds snapshots of single pick lines for the operation-limit checks, keyed by pick-detail GUID
 * rather than transfer ID. GetData loads the requested pick lines from the repository and caches
 * their lots and parent transfer orders. It then returns one InvTransferPickDetailOperationDTO per
 * (TRANSFER_ID, GUID) group, carrying the order, that line and its lot attributes.
 * GetUnPassCalibrationIds filters by table name. It turns failures at order or lot level back into
 * the GUIDs of the affected lines, using the DTOs it is given, so its results stay at line level.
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
    public class InvTransferPickDetailDTOOperationLimitProcessor :
         OperationLimitAbstratorProcessor<InvTransferPickDetailOperationDTO>
    {
        public InvTransferPickDetailDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, SCM.WMS7.DTO.Other.OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this._invTransferRelatedData = unity.Resolve<CacheInvTransferRelatedData>();
            this._lotRelatedData = unity.Resolve<CacheLotData>();
        }

        private CacheInvTransferRelatedData _invTransferRelatedData;
        private CacheLotData _lotRelatedData;
        /// <summary>
        /// The ids given to GetData and the IDs returned from GetUnPassCalibrationIds are
        /// pick-detail GUIDs.
        /// </summary>
        protected override string IdField => "GUID";
        protected override List<InvTransferPickDetailOperationDTO> GetData(List<string> ids)
        {
            var picks = this.repo.GetByIDs<inv_transfer_pick_detail>
                (x => x.GUID,
                 ids,
                 true);
            //缓存lot
            var pickLots = picks.Select(x => x.LOT).Distinct().ToList();
            this._lotRelatedData.Init(pickLots);
            //缓存转储单
            var transferIds = picks.Select(x => x.TRANSFER_ID).Distinct().ToList();
            // The transfer cache is filled only for the parent orders of the loaded lines. Pick
            // lines are already held in picks, so an empty pick list is passed.
            this._invTransferRelatedData.Fill(transferIds, 
                                             new List<inv_transfer>(), 
                                             null, 
                                             null, 
                                             new List<inv_transfer_pick_detail>(),
                                             null);
            // Grouping by both TRANSFER_ID and GUID gives one DTO per distinct pick line, with
            // that group's rows as INV_TRANSFER_PICK_DETAIL.
            return picks.GroupBy(x =>
                    new { x.TRANSFER_ID, x.GUID })
                        .Select
                        (x =>
                        {
                            // Register sets the parent order for this group, and GetOrder and
                            // BuildOrderDTO read it without an id, so Register must come before
                            // them.
                            this._invTransferRelatedData.Register(x.Key.TRANSFER_ID,
                                null,
                                null);
                            var fillPickLots = x.Select(b=>b.LOT).Distinct().ToList();
                            var obj =new InvTransferPickDetailOperationDTO
                            {
                                TRANSFER_ID = x.Key.TRANSFER_ID,
                                GUID = x.Key.GUID,
                                OWNER_ID = this._invTransferRelatedData.GetOrder().OWNER_ID,
                                INV_TRANSFER = this._invTransferRelatedData.BuildOrderDTO(),
                                INV_TRANSFER_PICK_DETAIL = WmsAutoMapper.Mapper.Map<List<inv_transfer_pick_detail>, List<InvTransferPickDetailQueryDTO>>(x.ToList(), new List<InvTransferPickDetailQueryDTO>()),
                                LOT_ATTRIBUTE = WmsAutoMapper.Mapper.Map<List<lot_attribute>, List<LotAttributeQueryDTO>>(this._lotRelatedData.GetLots(fillPickLots), new List<LotAttributeQueryDTO>()),
                            };
                            return obj;
                        }).ToList();
            
        }
        protected override List<string> GetUnPassCalibrationIds
            (IEnumerable<InvTransferPickDetailOperationDTO> datas,
                string tableName,
                QueryModel conditions)
        {
            var result = new List<string>();
            if (tableName == "INV_TRANSFER")
            {
                //过滤的转储单集合
                var transfetIds = this.GetFilterIds<InvTransferEditDTO>
                    (datas,
                     tableName,
                     conditions,
                     false,
                     "TRANSFER_ID");
                // With no failing transfers the result stays empty. Otherwise the returned values
                // are matched against each DTO's TRANSFER_ID below.
                if (!transfetIds.IsEmpty())
                {
                    // Every line of a failing transfer fails. For example, datas (T1,G1), (T1,G2),
                    // (T2,G3) with failing [T1] give [G1, G2].
                    result = datas.Where(x =>  transfetIds.Contains(x.TRANSFER_ID)).Select(x => x.GUID).Distinct().ToList();
                }
              
            }
            else if (tableName == "INV_TRANSFER_PICK_DETAIL")
            {
                // The result of this call is returned directly as line IDs, with no mapping
                // through TRANSFER_ID.
                result = this.GetFilterIds<InvTransferPickDetailQueryDTO>
                    (datas,
                     tableName,
                     conditions,
                     true,
                     null);
            }
            else if (tableName == "LOT_ATTRIBUTE")
            {
                //LOT集合
                var lots = this.GetFilterIds<LotAttributeQueryDTO>
                 (datas,
                  tableName,
                  conditions,
                  true,
                  "LOT");
                // Lot matches are looked up in each pick line's lot attributes; with no failing
                // lots the result stays empty.
                if (!lots.IsEmpty())
                {
                    // Unlike the transfer-level processor, this branch runs for every operation.
                    // It matches lots against each DTO's own LOT_ATTRIBUTE, so failing [L1] flags
                    // only lines whose attributes include L1.
                    result =
                    datas.Where(x => x.LOT_ATTRIBUTE != null && x.LOT_ATTRIBUTE.Any(l => lots.Contains(l.LOT)))
                        .Select(x => x.GUID).Distinct().ToList();
                }
            }
            // Other table names return an empty list.
            return result;
        }
    }
}
