/*
 * Supplies data for operation-limit checks on receipt detail history rows, keyed by the row GUID.
 * It loads the history rows for the given GUIDs and fills the receipt cache for their parent
 * receipts. It then builds one DTO per row that carries its receipt header. Rules on the receipt
 * header are matched per receipt, and the result is translated back to GUIDs. This lets
 * header-level and row-level checks both report history row ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class ReceiptDetailHistoryDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<ReceiptDetailHistoryOperationDTO>
    {
        public ReceiptDetailHistoryDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, SCM.WMS7.DTO.Other.OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this.receiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        CacheReceiptRelatedData receiptRelatedData;
        protected override string IdField
        {
            get
            {
                // GUID is the key, so ids passed to GetData and returned from
                // GetUnPassCalibrationIds are history row GUIDs, not receipt ids.
                return "GUID";
            }
        }

        protected override List<ReceiptDetailHistoryOperationDTO> GetData(List<string> ids)
        {
            var vReceiptDetailHistorys = repo.GetQueryableByQuery<v_receipt_detail_history>(x => ids.Contains(x.GUID)).AsNoTracking().ToList();
            // The cache is filled by distinct parent receipt ids, so several history rows under
            // one receipt load its header only once.
            var orderIds = vReceiptDetailHistorys.Select(x => x.RECEIPT_ID).Distinct().ToList();
            receiptRelatedData.Fill(orderIds, new List<receipt>(), new List<receipt_arrival>(), new List<receipt_trade_partner>(), new List<receipt_transport>(), new List<receipt_udf>());
            // Grouping by RECEIPT_ID and GUID yields one DTO per history row; GUIDs not found in
            // the view produce no DTO at all.
            return vReceiptDetailHistorys.GroupBy(x => new { x.RECEIPT_ID, x.GUID }).Select(x =>
            {
                receiptRelatedData.Register(x.Key.RECEIPT_ID);
                return new ReceiptDetailHistoryOperationDTO()
                {
                    RECEIPT_ID = x.Key.RECEIPT_ID,
                    GUID = x.Key.GUID,
                    OWNER_ID = receiptRelatedData.BuildDTO().OWNER_ID,
                    RECEIPT = receiptRelatedData.BuildDTO(),
                    RECEIPT_DETAIL_HISTORY = x.ToList().Map<List<v_receipt_detail_history>, List<ReceiptDetailHistoryQueryDTO>>()
                };
            }).ToList();


        }

        /// <summary>
        /// Only the RECEIPT and RECEIPT_DETAIL_HISTORY sections are handled; any other name, even
        /// one the DTO has as a property, ends with the empty list.
        /// </summary>
        protected override List<string> GetUnPassCalibrationIds(IEnumerable<ReceiptDetailHistoryOperationDTO> datas, string tableName, QueryModel conditions)
        {
            var ids = new List<string>();
            //获取属性不存在时，返回空
            if (typeof(ReceiptDetailHistoryOperationDTO).GetProperty(tableName) == null)
            {
                return ids;
            }
            if (tableName == "RECEIPT")
            {
                // The extra "RECEIPT_ID" argument makes this return matching receipt ids rather
                // than GUIDs.
                var OrderIds = GetFilterIds<ReceiptEditDTO>(datas, tableName, conditions, false, "RECEIPT_ID");
                if (!StringHelper.IsEmpty(OrderIds))
                {
                    // Translates matching receipts to every history GUID under them; if receipt R1
                    // matches and rows G1 and G2 belong to R1, both G1 and G2 are returned.
                    ids = datas.Where(x => OrderIds.Contains(x.RECEIPT_ID)).Select(x => x.GUID).Distinct().ToList();
                }
            }
            else if (tableName == "RECEIPT_DETAIL_HISTORY")
            {
                ids = GetFilterIds<ReceiptDetailHistoryQueryDTO>(datas, tableName, conditions, true);
            }
            return ids;
        }
    }
}
