/*
 * Builds a summary list of receipts for a selection page, checks whether a pallet's receipt detail
 * may still be edited, and updates two fields on a storage location. GetProductReceipt pages rows
 * from the receipt view and then batch-loads its lookup data: receipt type codes, warehouse
 * config, receipt details, SKUs and level-4 pack rows. It then emits one anonymous object per
 * grouped receipt. CheckEditReceiptDetail signals every disallowed state by throwing a business
 * exception. SaveLoc commits its change at once and, if an exception is thrown, logs it and
 * returns false.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.KingDee.Request.R29;
using SCM.WMS7.DTO.Common;
using System.Web;
using Quantum.FrameWorkCore.Context;
using SCM.Contract.Common.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.KingDee.Response;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 入库单管理接口实现
    /// </summary>
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {

        /// <summary>
        /// 新增页面 筛选
        /// </summary>
        /// <returns></returns>
        public List<Object> GetProductReceipt(SearchParameters searchParameters, string whgid, string receiptProductType, string operationdetail = "")
        {
            var receiptList = new List<v_receipt_list>();
            if (receiptProductType == "NoCodeReceipt")
            {
                // The caller's page size and page are saved here because the query below is
                // widened to a single 9999-row page. Filtering then happens in memory, and the
                // real paging is applied afterwards.
                int pageNum = searchParameters.PageInfo.PageSize;
                int pageIndex = searchParameters.PageInfo.CurrentPage;
                searchParameters.PageInfo.PageSize = 9999;
                searchParameters.PageInfo.CurrentPage = 1;
                var res = _repo.GetByPage<v_receipt_list>(searchParameters).ToList();

                // This is the cutoff for production receipts: only rows created within the last
                // three days from now are kept.
                DateTime lastTime = DateTime.Now.AddDays(-3);
                var receiptStatus = new List<int> { 10, 35, 40 };
                var ptStatus = new List<int> { 20, 30 };
                // Rows of any other receipt type always pass. A ProductReceipt row passes only if
                // it is newer than the cutoff and either its receipt status or its PT status is in
                // the matching list. Paging then applies to view rows, not to grouped receipts.
                // For example, page 2 of size 20 skips 20 rows and takes rows 21 to 40.
                receiptList = res.Where(a =>
                {
                    if (a.RECEIPT_TYPE_SC == "ProductReceipt")
                    {
                        if (a.RECEIPT_TYPE_SC == "ProductReceipt" && a.CREATED_DATE > lastTime)
                        {
                            return receiptStatus.Contains(a.RECEIPT_STATUS_SC) || ptStatus.Contains(a.PT_STATUS_SC);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }).ToList().Skip((pageIndex - 1) * pageNum).Take(pageNum).ToList();
            }
            else
            {
                receiptList = _repo.GetByPage<v_receipt_list>(searchParameters).ToList();
            }
            // The method never returns an empty list; when no row matches, it throws instead.
            if (receiptList == null || receiptList.Count == 0)
            {
                throw new BusinessException(C.R("未匹配到订单信息"));
            }

            // The distinct receipt ids let details be loaded in one query instead of one query per
            // receipt.
            var receiptids = receiptList.Select(d => d.RECEIPT_ID).Distinct().ToList();

            // Each group of view rows sharing these header fields becomes one result entry,
            // ordered by receipt id in descending order.
            var res1 = receiptList.GroupBy(d => new { d.EXTERNAL_RECEIPT_ID2, d.RECEIPT_ID, d.PO_ID, d.OWNER_ID, d.RECEIPT_TYPE_SC, d.WAREHOUSE_REF })
                                .OrderByDescending(d => d.Key.RECEIPT_ID);

            var result = new List<object>();
            string receiptDetail = "";

            //入库类型
            var receiptTypeRef = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "ReceiptType" && d.IS_ACTIVE.Equals("Y"));

            var whConfig = CommonMethod.GetWHConfigByWHGID(whgid);

            // The receipt details serve only to collect SKU ids, which lead to each SKU's pack.
            var receiptdetails = _repo.GetByQuery<receipt_detail>(d => receiptids.Contains(d.RECEIPT_ID));

            var skuIds = receiptdetails.Select(a => a.SKU_ID).Distinct().ToList();

            var skuList = _repo.GetByQuery<sku>(a => skuIds.Contains(a.SKU_ID));

            var packIds = skuList.Select(a => a.PACK_ID).Distinct().ToList();

            // Only pack level "4" rows are read, and their QTY is the per-SKU multiplier in the
            // count below.
            var packDetails = _repo.GetByQuery<pack_detail>(a => packIds.Contains(a.PACK_ID) && a.PACK_LEVEL == "4");
            var mtdetails = _repo.GetByQuery<receipt_detail_lpn>(d => receiptids.Contains(d.RECEIPT_ID));


            foreach (var item in res1)
            {
                var detailCount = 0;
                var skus = new List<dynamic>();

                List<v_receipt_list> detailList = item.ToList();

                // The description comes from the active ReceiptType code. If there is none,
                // ProductReceipt falls back to 生产入库, AllocateInBound to 调拨入库, and any other type
                // to 销售退货.
                sys_code_detail receiptTypeDic = receiptTypeRef.FirstOrDefault(d => d.SYS_CODE_VALUE == item.Key.RECEIPT_TYPE_SC);
                receiptDetail = receiptTypeDic?.SYS_CODE_DESCR_CH;

                if (receiptTypeDic == null)
                {
                    if (item.Key.RECEIPT_TYPE_SC == "ProductReceipt")
                    {
                        receiptDetail = "生产入库";
                    }
                    else
                    {
                        receiptDetail = "销售退货";
                        if (item.Key.RECEIPT_TYPE_SC == "AllocateInBound")
                        {
                            receiptDetail = "调拨入库";
                        }
                    }
                }
                //收货数
                detailList.ForEach((h) =>
                {
                    // Each row adds its ordered quantity times its SKU's level-4 pack QTY,
                    // truncated to int. For example, 3 ordered with a pack QTY of 12 adds 36. A
                    // SKU with no level-4 pack adds 0.
                    detailCount = detailCount + (int)(h.QTY_ORDERED * (packDetails.Where(a => a.SKU_ID == h.SKU_ID).FirstOrDefault()?.QTY ?? 0));
                });
                // The print flag and the owner code are taken from the first row of this receipt.
                // The owner code picks the matching warehouse config entry, which is null when
                // none matches.
                string isNeedPrint = receiptList.FirstOrDefault(d => d.RECEIPT_ID == item.Key.RECEIPT_ID)?.R_UDF2;
                string udf1 = receiptList.FirstOrDefault(d => d.RECEIPT_ID == item.Key.RECEIPT_ID)?.R_UDF1;//货主编码

                result.Add(new
                {
                    EXTERNAL_RECEIPT_ID2 = item.Key.EXTERNAL_RECEIPT_ID2,
                    RECEIPT_ID = item.Key.RECEIPT_ID,
                    PO_ID = item.Key.PO_ID,
                    OWNER_ID = item.Key.OWNER_ID,
                    RECEIPT_TYPE_SC = item.Key.RECEIPT_TYPE_SC,
                    RECEIPT_TYPE_DESCR = receiptDetail,
                    WAREHOUSE_REF = item.Key.WAREHOUSE_REF,
                    DETAIL_COUNT = detailCount,
                    ISNEEDPRINT = isNeedPrint,
                    SKU_INFO = skus,
                    WhConfig = whConfig?.WhConfigList?.FirstOrDefault(h => h.OWNER_ID == udf1)
                });
            }
            return result;
        }

        /// <summary>
        /// 检查收货明细码托信息是否能编辑
        /// </summary>
        /// <param name="LPN"></param>
        /// <returns></returns>
        public bool CheckEditReceiptDetail(string LPN, string receiptID)
        {
            // The row must match both the pallet and the receipt. If no row matches, the pallet
            // has not been built yet.
            var receiptList = _repo.GetByQuery<v_receipt_detail_list>(d => d.LPN_ID == LPN && d.RECEIPT_ID == receiptID).FirstOrDefault();
            if (receiptList == null)
            {
                throw new BusinessException(C.R("托盘未完成码托无需修改"));
            }

            // Received is checked first so it gets its own message. Any other status except New
            // gets the generic message, so the method returns true only for New and never returns
            // false.
            if (receiptList.RECEIPT_STATUS_SC == ReceiptStatus.Received)
            {
                throw new BusinessException(C.R("托盘已完成收货不允许修改"));
            }
            if (receiptList.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                throw new BusinessException(C.R("入库明细为开放的组托信息才允许修改"));
            }
            return true;
        }



        /// <summary>
        /// 更新库位信息
        /// </summary>
        /// <param name="locationQueryDTO"></param>
        public bool SaveLoc(LocationQueryDTO locationQueryDTO)
        {
            try
            {
                // The location is found by its code. If it is missing, nothing is saved, yet the
                // method still returns true.
                var location = _repo.Get<location>(d => d.LOC == locationQueryDTO.LOC);
                if (location != null)
                {
                    location.LOCATION_UDF2 = locationQueryDTO.LOCATION_UDF2;
                    location.MAX_LPN_QTY = locationQueryDTO.MAX_LPN_QTY;
                    _repo.Update(location);
                    // The update is committed inside this call rather than being left to the
                    // caller.
                    _unitofWork.Commit(true);//阶段提交
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged with the message and inner exception and reported as false
                // instead of being rethrown.
                LogEx.LogInfo(C.R("保存lOC出错" + ex.Message + ex.InnerException));
                return false;
            }
        }

    }
}
