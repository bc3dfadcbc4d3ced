/*
 * Supplies receipt-level data to the operation-limit checks. Given receipt ids, it gathers header
 * data, detail lines and detail history into one ReceiptOperationDTO per id. It then reports which
 * receipts match a rule's conditions on the RECEIPT, RECEIPT_DETAIL or RECEIPT_DETAIL_HISTORY
 * section. Header data comes from the CacheReceiptRelatedData resolved from the work context. That
 * cache is filled for all ids first and then switched to each id with Register before BuildDTO
 * reads it.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using System.Reflection;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class ReceiptDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<ReceiptOperationDTO>
    {
        public ReceiptDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, SCM.WMS7.DTO.Other.OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            // The cache is resolved once per processor and refilled on every GetData call.
            this.receiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        CacheReceiptRelatedData receiptRelatedData;
        /// <summary>
        /// RECEIPT_ID is the key column; it matches ReceiptOperationDTO.RECEIPT_ID and the ids
        /// handed to GetData.
        /// </summary>
        protected override string IdField
        {
            get
            {
                return "RECEIPT_ID";
            }
        }

        List<v_receipt_detail_list> GetVReceiptDetails(List<string> ids)
        {
            // AsNoTracking keeps these read-only view rows out of the EF change tracker.
            IQueryable<v_receipt_detail_list> queryable = repo.GetQueryableByQuery<v_receipt_detail_list>(x => ids.Contains(x.RECEIPT_ID)).AsNoTracking();
            // When filter is set it narrows only the detail lines; the history rows loaded in
            // GetData are not narrowed by it.
            if (filter != null)
            {
                queryable = queryable.Where(new QueryModel() { Items = filter }, string.Empty);
            }
            return queryable.ToList();
        }

        protected override List<ReceiptOperationDTO> GetData(List<string> ids)
        {
             var receiptDetails = GetVReceiptDetails(ids);
            var receiptDetailHistorys = repo.GetQueryableByQuery<v_receipt_detail_history>(x => ids.Contains(x.RECEIPT_ID)).AsNoTracking().ToList();
            // Fill is given every id in one call before the loop, so the loop only switches
            // between receipts that are already loaded.
            receiptRelatedData.Fill(ids, new List<receipt>(), new List<receipt_arrival>(), new List<receipt_trade_partner>(), new List<receipt_transport>(), new List<receipt_udf>(), null, null, new List<receipt_detail>());
            // Builds one DTO per requested id, in the given order, including ids that have no
            // matching detail or history rows.
            return ids.Select(x =>
            {
                receiptRelatedData.Register(x);
                return new ReceiptOperationDTO()
                {
                    RECEIPT_ID = x,
                    OWNER_ID = receiptRelatedData.BuildDTO().OWNER_ID,
                    RECEIPT = receiptRelatedData.BuildDTO(),
                    RECEIPT_DETAIL = receiptDetails.Where(y => y.RECEIPT_ID == x).ToList().Map<List<v_receipt_detail_list>, List<ReceiptDetailEditDTO>>(),
                    RECEIPT_DETAIL_HISTORY = receiptDetailHistorys.Where(y => y.RECEIPT_ID == x).ToList().Map<List<v_receipt_detail_history>, List<ReceiptDetailHistoryQueryDTO>>()
                };
            }).ToList();


        }

        /// <summary>
        /// tableName doubles as the DTO property name; a name with no such property, or one not
        /// handled below, gives an empty list. The last argument to GetFilterIds is true for the
        /// list-valued detail sections and false for the single RECEIPT object.
        /// </summary>
        protected override List<string> GetUnPassCalibrationIds(IEnumerable<ReceiptOperationDTO> datas, string tableName, QueryModel conditions)
        {
            var ids = new List<string>();
            //获取属性不存在时，返回空
            if (typeof(ReceiptOperationDTO).GetProperty(tableName) == null)
            {
                return ids;
            }
            if (tableName == "RECEIPT")
            {
                ids = GetFilterIds<ReceiptEditDTO>(datas, tableName, conditions, false);
            }
            else if (tableName == "RECEIPT_DETAIL")
            {
                ids = GetFilterIds<ReceiptDetailEditDTO>(datas, tableName, conditions, true);
            }
            else if(tableName== "RECEIPT_DETAIL_HISTORY")
            {
                ids = GetFilterIds<ReceiptDetailHistoryQueryDTO>(datas, tableName, conditions, true);
            }
            return ids;
        }
    }
}
