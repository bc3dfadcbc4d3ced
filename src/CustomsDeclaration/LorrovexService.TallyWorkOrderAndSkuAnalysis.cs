/*
 * Holds the tally work order, receiving-scan, SKU matching, load order and task assignment
 * operations of the customs declaration service, all reading and writing through the shared _repo
 * and _unitofWork and stamping rows with _user and _whModel. AsyncToTallyWorkOrder rebuilds a work
 * order inside one database transaction: it clears the old detail and status rows, then calls
 * CreateTallyWorkOrderdetail to regenerate one detail per open shipping order line. AnalysisSkuId
 * resolves a scanned code to a SKU on the receipt by trying progressively looser mappings, using
 * the two private parsers below it. CheckShippingDiseaseType leaves the validated order in
 * _nowShippinpOrder for other members of the class to read.
 */
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.CloudServices;
using Quantum.Framework.Infrastructure.EventHub;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConstEx.Logger;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.StringEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebServiceTools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using SCM.RoleManage.DTO;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Publishes an event only when the work order's current WORK_STATUS equals
        /// operationstatus; otherwise nothing happens. In the DTO the event code replaces
        /// WORK_STATUS, and the numeric status moves to WORK_STATUS_CODE as a string.
        /// </summary>
        void SendMessage(string workOrderId, string eventCode, int operationstatus)
        {
            var Order = _repo.GetByID<tally_work_order>(workOrderId);
            if (Order.WORK_STATUS == operationstatus)
            {
                // The mapping and SaveEventLog run on a started ScopedTask, so the caller does not
                // wait for them. Exceptions inside the task are logged with the event code and
                // never reach the caller.
                new ScopedTask(() =>
                {
                    try
                    {
                        var Dto = WmsAutoMapper.Mapper.Map<tally_work_order, TallyWorkOrderMessageQueryDTO>(Order);
                        Dto.WORK_STATUS = eventCode;
                        Dto.WORK_STATUS_CODE = operationstatus.ToString();
                        MessageTool.SaveEventLog("WMS", eventCode, Dto.JsonSerializer(), _user, _user.UserID, _user.TTID, null, null, null, _whModel, false, false);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogInfo($"[{eventCode}]" + C.R("错误") + ":" + ex.JsonSerializer());
                    }
                }).Start();
            }
        }
       /// <summary>
       /// Returns receipt-wide counts for a scan screen and whether any receipt line matched by the
       /// scanned LPN or case is not exempt from inspection. Empty lpnId and caseId add no filter,
       /// so every line of the receipt is then matched.
       /// </summary>
       public object SeachScanLpnCaseTotalQty(string receiptId, string lpnId, string caseId)
        {
            #region 
            var equipmentQuery = _repo.GetQueryableByQuery<receipt_equipment_detail>(s => s.RECEIPT_ID == receiptId);
            // Materialised before the LPN and case filters are applied below, so the
            // CASE_SKU_TOTLA and CASE_INSPECTED_COUNT values always cover the whole receipt.
            var xuanqus = equipmentQuery.Where(s => !string.IsNullOrEmpty(s.EQUIPMENT_UDF3) ||!string.IsNullOrEmpty (s.EQUIPMENT_UDF7)).ToList();
            var receiptDetailHistory = _repo.GetQueryableByQuery<receipt_detail_history>(r => r.RECEIPT_ID == receiptId).ToList();
            // CASE_COUNT counts distinct LPN ids, and CASE_BAO_COUNT counts distinct case ids, in
            // the receipt's history rows, skipping empty values.
            var caseCount = receiptDetailHistory.Where(w => !CommonMethod.CheckIsNull(w.LPN_ID)).Select(w => w.LPN_ID).Distinct().Count();
            var caseBaoCount = receiptDetailHistory.Where(w => !CommonMethod.CheckIsNull(w.CASE_ID)).Select(w => w.CASE_ID).Distinct().Count();
            List<decimal> lineIds = new List<decimal>();
            // Two queries over the same lines: this one stays unfiltered so SKU matches can hit
            // any line, while the next is narrowed to the scanned LPN or case.
            var receiptDetailQuery = _repo.GetQueryableByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId);
            var receiptDetailLpnLineIdQuery = _repo.GetQueryableByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId);
            if (!string.IsNullOrEmpty(lpnId))
            {
                equipmentQuery = equipmentQuery.Where(c => c.EQUIPMENT_UDF7 == lpnId);
                receiptDetailLpnLineIdQuery = receiptDetailLpnLineIdQuery.Where(c => c.LPN_ID == lpnId);
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                equipmentQuery = equipmentQuery.Where(c => c.EQUIPMENT_UDF3 == caseId);
                receiptDetailLpnLineIdQuery = receiptDetailLpnLineIdQuery.Where(c => c.CASE_ID == caseId);
            }
            // SKU ids come from EQUIPMENT_UDF1 of the equipment rows left after filtering. Every
            // receipt line carrying one of those SKUs is added, even if it sits on another LPN.
            var skuIds = equipmentQuery.Where(c => !string.IsNullOrEmpty(c.EQUIPMENT_UDF1)).Select(c => c.EQUIPMENT_UDF1).Distinct().ToList();
            if (skuIds.Count > 0)
            {
                lineIds.AddRange(receiptDetailQuery.Where(c => skuIds.Contains(c.SKU_ID)).Select(m => m.LINE_ID).Distinct().ToList());
            }

            // Line ids from both sources are appended. Duplicates are harmless because the list is
            // only used in a Contains test.
            lineIds.AddRange(receiptDetailLpnLineIdQuery.Select(m => m.LINE_ID).Distinct().ToList());
            if (!lineIds.Any())
                throw new BusinessException(C.R("扫描的LPN或箱不匹配"));
            // NOT_EXEMPT is true when any matched line has a detail UDF row whose RD_UDF12 differs
            // from the literal 免检.
            var exist = _repo.GetQueryableByQuery<receipt_detail_udf>(c => c.RECEIPT_ID == receiptId && c.RD_UDF12 != "免检" && lineIds.Contains(c.LINE_ID)).Any();
            return new
            {
                CASE_COUNT = caseCount,
                CASE_SKU_TOTLA = xuanqus.Where(s => !string.IsNullOrEmpty(s.EQUIPMENT_UDF7)).Select(s => s.EQUIPMENT_UDF7).Distinct().Count(),
                CASE_BAO_COUNT = caseBaoCount,
                CASE_INSPECTED_COUNT = xuanqus.Where(s => !string.IsNullOrEmpty(s.EQUIPMENT_UDF3)).Select(s => s.EQUIPMENT_UDF3).Distinct().Count(),
                NOT_EXEMPT = exist
            };
            #endregion
        }
        public List<ShippingPickDetailQueryDTO> SearchShippingPickDetail(SearchParameters searchParameters)
        {
            // Runs the paged query on the v_shipping_pick_list view, then maps each row to the
            // DTO.
            return _repo.GetByPage<v_shipping_pick_list>(searchParameters).ToList().Map(new List<ShippingPickDetailQueryDTO>());
        }
        /// <summary>
        /// Returns null when the LPN has no receiving history. Otherwise it returns the LPN's case
        /// count and a gross weight equal to GetCaseWeight plus LpnWeight.
        /// </summary>
        public object GetReceivingLpnInfo(string lpn)
        {
            var hists = _repo.GetByQuery<receipt_detail_history>(n => lpn == n.LPN_ID);
            if (!hists.Any())
                return null;
            var caseweight = GetCaseWeight(lpn);
            var lpnweight = LpnWeight(lpn);
            // Distinct keeps a null CASE_ID as one value, so an LPN whose rows have no case id
            // reports a CASE_COUNT of 1.
            var casecount = hists.Select(n => n.CASE_ID).Distinct().Count();
            return new
            {
                LPN_ID = lpn,
                CASE_COUNT = casecount,
                GROSS_WEIGHT_SG = caseweight + lpnweight
            };
        }

        /// <summary>
        /// 分析订单中的商品是否一致
        /// </summary>
        /// <param name="skuId">扫描的品号或者条码</param>
        /// <returns>订单中的品号</returns>
        public string AnalysisSkuId(string receiptId, string ownerId, string skuId)
        {
            var orderSkuId = string.Empty;
            // Empty when the receipt has no lines, and then the method returns an empty string at
            // once.
            var purchaseSkuIds = _repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId).Select(n => n.SKU_ID).Distinct().ToList();
            try
            {
                if (!purchaseSkuIds.Any())
                    return orderSkuId;
                // Tries exact, case-sensitive matches in this order: the raw scan, then each SKU
                // mapped from it as a barcode, then the HK model suffix, then the nine-code
                // extraction. The first hit wins.
                if (purchaseSkuIds.IndexOf(skuId) > -1)
                    return skuId;
                List<string> skuids = new List<string>();
                try
                {
                    // A barcode lookup failure is logged and leaves the list empty, so matching
                    // continues with the suffix rules.
                    skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerId, skuId, _unity);
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                foreach (var item in skuids)
                {
                    if (purchaseSkuIds.IndexOf(item) > -1)
                        return item;
                }
                // A scan shorter than the suffix length makes Substring throw. The outer catch
                // logs it, and orderSkuId is then still empty when returned.
                orderSkuId = HKModelAnalysisSkuId(skuId);
                if (purchaseSkuIds.IndexOf(orderSkuId) > -1)
                {
                    return orderSkuId;
                }
                orderSkuId = NineCodeAnalysisSkuId(skuId);
                if (purchaseSkuIds.IndexOf(orderSkuId) > -1)
                {
                    return orderSkuId;
                }

            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
            return orderSkuId;
        }
        /// <summary>
        /// Takes the last 8 characters when the code has no hyphen, and the last 12 when it does.
        /// For example, AB12345678 gives 12345678.
        /// </summary>
        private string HKModelAnalysisSkuId(string skuId)
        {
            if (!skuId.Contains('-'))
            {
                return skuId.Substring(skuId.Length - 8);
            }
            else
            {
                return skuId.Substring(skuId.Length - 12);
            }
        }
        /// <summary>
        /// Accepts only codes starting with 09, strips every slash, and needs at least 13
        /// characters. It drops the 09 prefix and the last 10 characters, so a 15-character code
        /// yields the 3 characters at positions 2 to 4. Otherwise it returns an empty string.
        /// </summary>
        private string NineCodeAnalysisSkuId(string skuId)
        {
            string result = string.Empty;
            if (!skuId.StartsWith("09"))
                return result;
            skuId = skuId.Replace("/", "");
            if (skuId.Length < 13)
                return result;
            return skuId.Substring(2, skuId.Length - 12);
        }
        /// <summary>
        /// 创建理货作业单并生成理货作业单明细
        /// </summary>
        /// <returns></returns>
        public string AsyncToTallyWorkOrder(string workorderid)
        {
            // The transaction is opened on the same DataContext the unit of work uses.
            // Intermediate Commit(true) calls therefore only flush into it, and nothing becomes
            // permanent until trans.Commit.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    var twOrderID = workorderid;
                    var tallyorder = _repo.GetByID<tally_work_order>(workorderid);
                    var soderder = _repo.GetByID<shipping_order>(tallyorder.SHIPPING_ORDER_ID);
                    // Re-copies the total quantity from the linked shipping order before the
                    // details are regenerated.
                    tallyorder.TOTAL_ORDER_QTY = soderder.TOTAL_ORDER_QTY;
                    _repo.Update(tallyorder);
                    // Old detail and status rows are removed first, so rerunning the method
                    // replaces the work order's lines instead of adding to them.
                    _repo.BatchDelete<tally_work_order_detail>(c => c.WORK_ORDER_ID == twOrderID);
                    _repo.BatchDelete<tally_work_status>(c => c.ORDER_ID == twOrderID);
                    AutoFillModelData(tallyorder);
                    // Flushes the update and deletes before CreateTallyWorkOrderdetail inserts the
                    // new rows and commits again.
                    _unitofWork.Commit(true);
                    CreateTallyWorkOrderdetail(tallyorder.SHIPPING_ORDER_ID, tallyorder);
                    trans.Commit();
                    return "";
                }
                catch (Exception ex)
                {
                    // The unit of work is reset before rollback to discard pending changes.
                    // Rollback errors are only logged, so the original exception is rethrown with
                    // its stack intact.
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception exx)
                    {
                        LogEx.LogDebug(exx.Message);
                    }
                    LogExExt.LogError(ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// 创建理货作业单明细
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="workOrder"></param>
        /// <returns></returns>
        public string CreateTallyWorkOrderdetail(string shippingOrderId, tally_work_order workOrder)
        {
            // Throws when the shipping order does not exist. Cancelled and closed shipping lines
            // are skipped, so they get no tally detail.
            var so = _repo.GetByID<shipping_order>(shippingOrderId);
            if (so == null)
                throw new BusinessException(string.Format(C.R("发运单[{0}]不存在!"), shippingOrderId));
            var shippingOrderUDF = _repo.GetByQuery<shipping_udf>(c => c.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            var shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderId && c.ORDER_STATUS_SC != CommonStatus.Cancelled && c.ORDER_STATUS_SC != CommonStatus.Closed);
            var TradePartner = _repo.GetByQuery<shipping_trade_partner>(c => c.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            var sudfs = _repo.GetByQuery<shipping_detail_udf>(c => c.SHIPPING_ORDER_ID == shippingOrderId);
            var devicelots = _repo.GetByQuery<shipping_detail_lot>(c => c.SHIPPING_ORDER_ID == shippingOrderId);
            var tallyworkDetaillist = new List<tally_work_order_detail>();
            foreach (var item in shippingOrderDetails)
            {
                // Each detail starts with its full ORDER_QTY still packable and nothing packed,
                // and inherits the work order's status.
                var todd = new tally_work_order_detail()
                {
                    WH_ID = _whModel.WH_GID,
                    LINE_ID = item.LINE_ID,
                    WORK_STATUS = workOrder.WORK_STATUS,
                    WORK_ORDER_ID = workOrder.WORK_ORDER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    OWNER_ID = item.OWNER_ID,
                    ORDER_QTY = item.ORDER_QTY,
                    CAN_PACKING_QTY = item.ORDER_QTY,
                    COMPLETE_PACKING_QTY = 0,
                    UOM_ID = item.UOM_ID,
                    CREATED_BY = _user.UserID,
                    CREATED_DATE = DateTime.Now,
                };
                // Only the first UDF row and the first lot row with the same LINE_ID are used.
                // Their prefixed fields are copied across, with SOD_ renamed to WORK_ORDER_DETAIL_
                // and LOT_ kept as LOT_.
                var udf = sudfs.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                if (udf != null)
                {
                    todd.ExtendPrefixToOtherPrefix(udf, "SOD_", "WORK_ORDER_DETAIL_");
                }
                var lot = devicelots.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                if (lot != null)
                {
                    todd.ExtendPrefixToOtherPrefix(lot, "LOT_", "LOT_");
                    todd.EXTERNAL_LOT = lot.EXTERNAL_LOT;
                    todd.PRODUCE_DATE = lot.PRODUCE_DATE;
                    todd.EXPIRE_DATE = lot.EXPIRE_DATE;
                }
                tallyworkDetaillist.Add(todd);
                // Runs on the object already added to the list, so the filled values reach the
                // batch insert.
                AutoFillModelData(todd);
            }
            _repo.BatchInsert<tally_work_order_detail>(tallyworkDetaillist.ToArray());
            // Status rows are initialised only after the details are queued. The following commit
            // writes both together.
            InitWorkStatus(workOrder.WORK_ORDER_ID);
            _unitofWork.Commit(true);
            return string.Empty;
        }
        /// <summary>
        /// Throws when the order is missing, or when DISEASE_TYPE_SC equals cancelled or qtydiff in
        /// any letter case; the message uses that code's display name. A null or empty disease type
        /// passes.
        /// </summary>
        private void CheckShippingDiseaseType(string OrderId)
        {
            var shippingOrder = _repo.GetByID<shipping_order>(OrderId);
            if (shippingOrder == null)
            {
                throw new BusinessException(C.R("发运单不存在"));
            }
            if (!string.IsNullOrEmpty(shippingOrder.DISEASE_TYPE_SC))
            {
                if (new List<string> { "cancelled", "qtydiff" }.Contains(shippingOrder.DISEASE_TYPE_SC.ToLower()))
                {
                    var setting = new SysCodeSetting("DiseaseType", null);
                    throw new BusinessException(string.Format(C.R("{0}发运单不允许操作"), setting.GetDetailName(shippingOrder.DISEASE_TYPE_SC)));
                }
            }
            // Kept on the instance only after every check passes.
            this._nowShippinpOrder = shippingOrder;
        }
        /// <summary>
        /// 更新装车单运输信息
        /// </summary>
        public void UpdateLoadOrderTransport(string extId, string udf10Loadorderid, string vinNumber, string driverName, string driverTel, string equipmentype)
        {
            // Looks up load orders by external id and uses the first match. It throws when none
            // exists, or when that order's LOAD_STATUS is not New.
            var orderList = _repo.GetByQuery<load_order>(p => p.EXTERNAL_ORDER_ID == extId);
            if (orderList != null && !StringHelper.IsEmpty(orderList))
            {
                var order = orderList.FirstOrDefault();
                if (order.LOAD_STATUS != LoadOrderStatus.New.ToString())
                {
                    throw new BusinessException(C.R("装车订单") + "：" + extId + " " + C.R("状态不是新建") + "！");
                }
                order.VIN_NUMBER = vinNumber;
                order.DRIVER_NAME = driverName;
                order.DRIVER_TEL = driverTel;
                order.EQUIPMENT_TYPE_PSC = equipmentype;
                order.LOAD_UDF10 = udf10Loadorderid;
                _repo.Update(order);
                _unitofWork.Commit(true);
            }
            else
            {
                throw new BusinessException(C.R("装车订单") + "：" + extId + " " + C.R("不存在") + "！");
            }
        }
        /// <summary>
        /// Marks stockup lines as assigned, but only for requested orders whose process list has
        /// step 80 with a begin date and only for lines still in New status. It throws when either
        /// set is empty.
        /// </summary>
        public List<SyncResult> SaveTaskAssignment(TaskAssignmentEditDTO taskAssignmentDto)
        {
            var results = new List<SyncResult>();
            var orderIds = taskAssignmentDto.StockupDetailList.Select(c => c.SHIPPING_ORDER_ID).ToList();
            var shippingOrderIds = _repo.GetByQuery<shipping_process_list>(c => orderIds.Contains(c.ORDER_ID) && c.EXECUTE_OPSTEP_SC == 80 && c.EXECUTE_B_DATE.HasValue).Select(c => c.ORDER_ID).Distinct().ToList();
            if (shippingOrderIds.Count == 0)
                throw new BusinessException(C.R(""));
            var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID) && p.STOCKUP_STATUS_SC == CommonStatus.New);
            if (stockupDetails.Count == 0)
                throw new BusinessException(C.R(""));
            // Each line is updated and committed on its own, so one failure is recorded as IS_OK N
            // with its message without undoing lines already saved.
            foreach (var detail in stockupDetails)
            {
                try
                {
                    detail.DESIGNATE_BY = taskAssignmentDto.ASSIGN_BY;
                    detail.DESIGNATE_DATE = taskAssignmentDto.ASSIGN_DATE;
                    detail.IS_DESIGNATE = "Y";
                    AutoFillModelData(detail);
                    _repo.Update(detail);
                    _unitofWork.Commit(true);
                    results.Add(new SyncResult() { DATA_ID = detail.SHIPPING_ORDER_ID, DATA_LINE_ID = detail.LINE_ID.ToString(), IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult() { DATA_ID = detail.SHIPPING_ORDER_ID, DATA_LINE_ID = detail.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return results;
        }
    }
}
