/*
 * Finds putaway task details whose receipts have a given receipt type, records barcode
 * verification scans, and lists those scan records page by page. The putaway search first pages
 * through every matching detail with the creation-date filter removed to collect receipt IDs. It
 * keeps only the receipts of the requested type, then restores the date filter and runs the
 * caller's page again, restricted to those receipts. That page is then grouped by the requested
 * fields or copied row by row. The shared SearchParameters object is changed along the way and
 * restored before the final query.
 */
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

using Newtonsoft.Json.Linq;
using Nest;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.Contract.WebApi.DTO.Base;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Serialization;
using Quantum.EntityFramework.Core.DbUtils.Map;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Cache.Service;
using SCM.WMS7.Service.Others.Interface;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using Dapper;
using SCM.Contract.Message;
using SCM.WMS7.Cache;
using Quantum.FrameWorkCore.QLogger.Model;
using Quantum.FrameWorkCore.QLogger;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {


        public List<object> SearchPutawayTaskDetails(string receiptType,List<string> groupFields,SearchParameters searchParameters)
        {
            // Runs the shared search preprocessing on the caller's parameters before they are
            // changed below.
            this.ProcessSearch(searchParameters);
            var createDate = searchParameters.QueryModel.Items.FirstOrDefault(n => n.Field == "CREATED_DATE");
            // The creation-date condition is held aside so that the receipt-ID scan below is not
            // limited by it, and it is added back before the final query.
            searchParameters.QueryModel.Items.Remove(createDate);
            List<putaway_task_detail> list = new List<putaway_task_detail>();
            List<putaway_task_detail> allList = new List<putaway_task_detail>();
            // The loop below advances CurrentPage, so the caller's page is saved here to be
            // restored for the final query.
            int currentPage = searchParameters.PageInfo.CurrentPage;
            while (true)
            {
                var createList = _repo.GetByPage<putaway_task_detail>(searchParameters, "", true).ToList();
                allList.AddRange(createList);
                // A short page ends the scan. For example, with PageSize 50, pages of 50, 50 and
                // 12 rows take three queries and collect 112 rows.
                if (createList.Count < searchParameters.PageInfo.PageSize) { break; }
                searchParameters.PageInfo.CurrentPage += 1;
            }

            var receiptIds = allList?.Select(n => n.RECEIPT_ID).Distinct().ToList();
            // Narrows the distinct receipt IDs to those whose receipt has RECEIPT_TYPE_SC equal to
            // receiptType.
            receiptIds = _repo.GetQueryableByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID) && n.RECEIPT_TYPE_SC == receiptType).Select(n => n.RECEIPT_ID).Distinct().ToList();
            if (receiptIds == null || !receiptIds.Any())
            {
                // Callers get null rather than an empty list when no receipt of the requested type
                // matches.
                return null;
            }
            searchParameters.QueryModel.Items.Add(createDate);
            searchParameters.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN, receiptIds.ToArray()));
            searchParameters.PageInfo.CurrentPage = currentPage;
            // Only the caller's original page is fetched, now with the date filter and the
            // receipt-ID IN condition applied.
            allList = _repo.GetByPage<putaway_task_detail>(searchParameters, "", true).ToList();
            if (groupFields != null && groupFields.Any())
            {
                var noMerges = new List<string>() { "SKU_NAME", "LOC", "UOM_ID", "UOM_NAME", "PACK_ID", "PACK_QTY", "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "TO_LOC", "CREATED_DATE", "CONFIRM_DATE" };
                // A field that is also a group field is dropped from the no-merge list. For
                // example, grouping by LOC removes LOC from that list.
                noMerges = noMerges.Except(groupFields).ToList();
                list = new DynamicMultiGroup<putaway_task_detail, putaway_task_detail>(groupFields, noMerges,new List<string>() { "PUTAWAY_QTY" }).GroupTo(allList);
            }
            else
            {
                putaway_task_detail newModel = null;
                foreach (var newData in allList)
                {
                    newModel = new putaway_task_detail();
                    // Each row is copied into a new instance, so the returned objects are separate
                    // from the queried ones.
                    newModel.Extend(newData);
                    list.Add(newModel);
                }
            }
            return list.ToList<object>();
        }

        #region 20190703-条码验证记录表
        public void CreateBarcodeVerScanRecord(TTBarcodeVerScanRecordEditDTO ttBarcodeVerScanRecordEditDTO)
        {

            tt_barcode_ver_scanrecord ttBarcodeVerScanRecord = new tt_barcode_ver_scanrecord();
            WmsAutoMapper.Mapper.Map(ttBarcodeVerScanRecordEditDTO, ttBarcodeVerScanRecord);
            // The GUID is assigned after mapping, so it replaces any value that the mapping copied
            // from the DTO.
            ttBarcodeVerScanRecord.GUID = Guid.NewGuid().ToString(); ;
            base.AutoFillModelData(ttBarcodeVerScanRecord);
            _repo.Insert<tt_barcode_ver_scanrecord>(ttBarcodeVerScanRecord);
            // The record is committed right away, so each call stores its own scan record.
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 20190703-条码验证记录表
        /// </summary>
        /// <returns></returns>
        public List<TTBarcodeVerScanRecordQueryDTO> GetBarcodeVerScanRecordModeList(SearchParameters seachParameters)
        {
            // Returns only the requested page, mapped to query DTOs.
            List<tt_barcode_ver_scanrecord> modeList = _repo.GetByPage<tt_barcode_ver_scanrecord>(seachParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<tt_barcode_ver_scanrecord>, List<TTBarcodeVerScanRecordQueryDTO>>(modeList);
        }

        /// <summary>
        /// 查询出库订单的所有明细
        /// </summary>
        public class AllShippingOrderDetails
        {
            /// <summary>
            /// 出库订单明细
            /// </summary>
            public List<shipping_order_detail> details { get; set; }
            /// <summary>
            /// 出库订单明细对应的批次属性
            /// </summary>
            public List<shipping_detail_lot> detailLots { get; set; }
            /// <summary>
            /// 出库订单明细对应的自定义属性
            /// </summary>
            public List<shipping_detail_udf> detailUdfs { get; set; }
        }
        #endregion
    }
}
