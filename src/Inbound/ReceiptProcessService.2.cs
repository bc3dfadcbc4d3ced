/*
 * Runs the inbound receipt stages for one order against a shared CacheReceiptRelatedData: arrival,
 * palletizing, receiving, putaway task creation and putaway confirmation. Each stage filters the
 * cached rows by status and warms the owner SKU cache for their distinct SKUs. It then configures
 * a processor with auto-commit turned off, executes it for the order and stores the results back
 * into the related data. Later stages read those results from the same related data. Repair
 * replays the configured receipt steps in sequence order, and helper methods send standard
 * event-log and appointment messages.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.DBMgr2;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.QC;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 收货流程处理服务
    /// </summary>
    public partial class ReceiptProcessService : IReceiptProcessService, IHasInboundInfoService, IHasReceiptRelatedData, IHasWhService, IHasCloseProcessor
    {
        #region Test

        /// <summary>
        /// Public entry point that only sends the standard event-log message; the appointment
        /// message is not sent from here.
        /// </summary>
        public void SendMessage()
        {
            SendStandardMessage();
        }

        private void SendStandardMessage()
        {
            // Does nothing unless a standard event-log handler is registered; otherwise it passes
            // the unity container with a null payload.
            if (!MessageTool.IsRegisterPostStandardEventLog) { return; }
            MessageTool.SendEventLog(unity, null);
        }

        private void SendAppointmentMessage()
        {
            // Only partners whose IS_APPOINTMENT is exactly "Y" get an appointment message.
            if (RelatedData.GetPartner().IS_APPOINTMENT != "Y")
            {
                return;
            }
            // Any failure while building or sending is caught and only logged, so a messaging
            // error never reaches the caller.
            try
            {
                // Reloads this receipt's rows from the detail view so the message carries the
                // stored lines; if none are found, OrderDTO keeps its existing detail list.
                var detailData = repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == ReceiptId, true, true);
                if (detailData != null && detailData.Count > 0)
                {
                    OrderDTO.ReceiptDetailList = WmsAutoMapper.Mapper.Map<List<v_receipt_detail_list>, List<ReceiptDetailEditDTO>>(detailData);
                }
                // Replaces the receipt-source code with its text from the "ReceiptFrom" system
                // code dictionary; an unknown code leaves RECEIPT_FROM_SC as it was.
                var dic = CommonMethod.GetSysCodeDictonary("ReceiptFrom", unity);
                if (dic.ContainsKey(Order.RECEIPT_FROM_SC))
                {
                    OrderDTO.RECEIPT_FROM_SC = dic[Order.RECEIPT_FROM_SC];
                }
                if (!string.IsNullOrEmpty(OrderDTO.VENDOR_ID))
                {
                    // Looks up vendors with VendorID equal to OrderDTO.VENDOR_ID and copies
                    // VENDOR_UDF1 and VENDOR_TYPE from the first match; with no match, both fields
                    // become null.
                    var sparams = new SearchParameters();
                    sparams.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "VendorID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = OrderDTO.VENDOR_ID });
                    var res = Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().GetQueryVendorModeList(ref sparams).FirstOrDefault();
                    OrderDTO.SPARE_FIELD = res?.VENDOR_UDF1;
                    OrderDTO.VENDOR_TYPE = res?.VENDOR_TYPE;
                }
                var user = UserContext.GetLoginUser();
                var guid = UserContext.GetUserSessionID();
                // The event name depends on isCreateOrder, choosing between the creation message
                // and the update message; the message is keyed by the order's INBOUND_ID.
                var messgeName = isCreateOrder ? "AMS预约推单" : "AMS预约推单入库更新";
                MessageTool.SendEventMessage(messgeName, OrderDTO, Order.INBOUND_ID);
                //避免对象被污染
                orderDTO = null;
            }
            catch (Exception ex)
            {
                // The log entry holds the receipt id and the serialized exception.
                LogEx.LogInfo("发送入库[" + ReceiptId + "]预约消息失败:" + ex.JsonSerializer());
            }
        }
        #endregion

        /// <summary>
        /// Stores the caller's list reference as processDetails, so later changes the caller makes
        /// to that list are visible here.
        /// </summary>
        public void SetProcessData(List<receipt_detail> details)
        {
            processDetails = details;
        }


        /// <summary>
        /// Throws a BusinessException when no receipt history rows were generated; rdhs must not be
        /// null, because Any() is called on it. With a receiptId such as "R1", the message gets a
        /// "{0}[{1}]" prefix filled with the RECEIPT_ID label and "R1"; without one, the format
        /// arguments are ignored.
        /// </summary>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                var msg = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    msg = "{0}[{1}]" + msg;
                }
                throw new BusinessException(string.Format(C.R(msg), C.R("RECEIPT_ID"), receiptId));
            }
        }

        /// <summary>
        /// Arrival does no processing itself; when an order is cached, it only preloads SKU info
        /// for the distinct SKUs on all of the order's details.
        /// </summary>
        public void Arrival(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            if (relatedData.GetOrder() != null)
            {
                var order = relatedData.GetOrder();
                List<string> sku_ids = relatedData.GetDetails().Select(s => s.SKU_ID).Distinct().ToList();
                // The SKU owner is used when set, and the owner otherwise; every stage below picks
                // the owner the same way.
                cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            }
        }

        public void Palletized(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            if (relatedData == null || relatedData.GetOrder() == null) return;
            // Details that are already palletized, received, cancelled or closed are skipped; if
            // none remain, the stage returns without resolving a processor.
            var notStatus = new List<int> { ReceiptStatus.Palletized, ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
            var receiptDetails = relatedData.GetDetails().Where(w => !notStatus.Contains(w.RECEIPT_STATUS_SC)).ToList();
            if (!receiptDetails.Any()) return;
            var processor = unity.Resolve<PalletizedProcessor>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var order = relatedData.GetOrder();
            List<string> sku_ids = receiptDetails.Select(s => s.SKU_ID).Distinct().ToList();
            cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            // Turning auto-commit off leaves committing to the caller's unit of work. The
            // processor's result is stored as the LPN detail in relatedData.
            processor.SetIsAutoCommit(false);
            processor.SetRelatedData(relatedData);
            processor.SetOwnerData(cacheOwnerInfo);
            processor.SetProcessDetailData(receiptDetails);
            processor.Exceute(relatedData.OrderId);
            relatedData.SetLpnDetail(processor.Data);
        }

        public void Receiving(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            if (relatedData == null || relatedData.GetOrder() == null) return;
            var order = relatedData.GetOrder();
            var processor = unity.Resolve<ReceivingProcessor>();
            var gProcessor = unity.Resolve<DefaultReceivingGenerateDataProcess>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            List<ReceiptDetailHistoryEditDTO> rdhs;
            // When the order process palletizes at receipt, receiving works on the cached RDL rows
            // not yet marked received, and each row's quantity is its PALLETIZED_QTY.
            if (relatedData.GetOrderProcess().IS_RECEIPT_PALLETIZED == "Y")
            {
                var rdlDetails = relatedData.GetRDLs().Where(w => w.IS_RECEIVED != "Y").ToList();
                if (!rdlDetails.Any()) return;
                List<string> sku_ids = rdlDetails.Select(s => s.SKU_ID).Distinct().ToList();
                cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
                // The map is keyed by row object, so ToDictionary throws only if the same row
                // instance appears twice.
                gProcessor.SetDetailReceivedQtyMap(rdlDetails.ToDictionary(k => k, v => CommonMethod.GetDecValue(v.PALLETIZED_QTY)));
            }
            else
            {
                // Otherwise receiving works on details that are not received, cancelled or closed.
                // Each detail's quantity comes from GetDecReduce applied to its expected, rejected
                // and received quantities.
                var notStatus = new List<int> { ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
                var receiptDetails = relatedData.GetDetails().Where(w => !notStatus.Contains(w.RECEIPT_STATUS_SC)).ToList();
                if (!receiptDetails.Any()) return;
                List<string> sku_ids = receiptDetails.Select(s => s.SKU_ID).Distinct().ToList();
                cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
                gProcessor.SetDetailReceivedQtyMap(receiptDetails.ToDictionary(k => k, v => CommonMethod.GetDecReduce(v.EXPECTED_QTY, v.REJECTED_QTY, v.RECEIVED_QTY)));
            }
            processor.SetRelatedData(relatedData);
            processor.SetOwnerData(cacheOwnerInfo);
            // History rows are generated from the quantity map and must be non-empty before
            // execution; an empty result throws without a receipt id in the message.
            rdhs = gProcessor.GetProcessData();
            CheckHasRdhs(rdhs);
            processor.SetIsAutoCommit(false);
            processor.SetProcessData(rdhs);
            processor.Exceute(relatedData.OrderId);
            // The history rows the receiving processor creates are passed on so QC or putaway data
            // can be created in the same pass.
            AddQcDataAndPutawayData(relatedData, processor.Data);
        }

        /// <summary>
        /// QC takes precedence: when both IS_RECEIPT_QC and IS_RECEIPT_PUTAWAY are "Y", only QC
        /// details are created. With neither flag set, nothing further happens.
        /// </summary>
        private void AddQcDataAndPutawayData(CacheReceiptRelatedData relatedData, List<receipt_detail_history> rdhDatas)
        {
            if (rdhDatas == null || !rdhDatas.Any())
            {
                return;
            }
            var process = relatedData.GetOrderProcess();
            var order = relatedData.GetOrder();
            if (process.IS_RECEIPT_QC == "Y")
            {
                var service = unity.Resolve<ReceiptQcAppService>();
                service.AutoCreateReceivingQcDetails(relatedData, rdhDatas);
            }
            else if (process.IS_RECEIPT_PUTAWAY == "Y")
            {
                var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.PutawayProcessor>();
                // The putaway processor is given this service's unitOfWork, so the putaway details
                // it creates belong to the same unit of work as receiving. They are then stored on
                // relatedData for CreatePutawayTask.
                processor.SetProcessData(relatedData, false);
                processor.SetNewUnitofWork(unitOfWork);
                var ptdList = processor.CreatePutaway(rdhDatas);
                relatedData.SetPutawayDetail(ptdList);
            }
        }

        public void CreatePutawayTask(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            if (relatedData == null || relatedData.GetOrder() == null) return;
            // Only putaway details still in New status get tasks generated.
            var ptds = relatedData.GetPutawayDetails().Where(w => w.PT_STATUS_SC == PutawayStatus.New).ToList();
            if (!ptds.Any()) return;
            var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.PutawayProcessor>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var order = relatedData.GetOrder();
            List<string> sku_ids = ptds.Select(s => s.SKU_ID).Distinct().ToList();
            cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            processor.SetIsAutoCommit(false);
            processor.SetNewUnitofWork(unitOfWork);
            processor.SetProcessData(relatedData, false);
            processor.NewAutoGeneratePutawayTask(ptds);
        }

        public void PutawayConfirm(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            if (relatedData == null || relatedData.GetOrder() == null) return;
            // Only putaway task details in Processing status are confirmed.
            var ptts = relatedData.GetPutawayTaskDetails().Where(w => w.PT_STATUS_SC == PutawayStatus.Processing).ToList();
            if (!ptts.Any()) return;
            var processor = unity.Resolve<ConfirmProcessor>();
            var invPutawayProcess = unity.Resolve<PutawayInvTrasferByLocFlagProcess>();
            var newUnitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // A separate unit-of-work wrapper is resolved with commits prohibited. Its inner
            // UnitOfWork and the wrapper itself are passed to the QC reverse update at the end.
            newUnitOfWork.ProhibitCommit();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var order = relatedData.GetOrder();
            List<string> sku_ids = ptts.Select(s => s.SKU_ID).Distinct().ToList();
            cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            processor.SetRelatedData(relatedData);
            processor.SetOwnerData(cacheOwnerInfo);
            processor.DisabledAutoCommit();
            processor.SetProcessData(ptts);
            processor.Exceute(relatedData.OrderId);
            // The confirmed data feeds the location-flag inventory transfer, and after that the QC
            // reverse update; the order is confirm, transfer, then QC update.
            invPutawayProcess.InitData(relatedData.OrderId, processor.Data);
            invPutawayProcess.InvTrasferOneKeyConfirm();
            unity.Resolve<InboundFunction>().PutawayConfirmUpdateQcReverse(unity, newUnitOfWork.UnitOfWork, processor.Data, null, newUnitOfWork);
        }

        #region 【Repair】

        public void Repair()
        {
            // Repair requires that the receipt exists and is not cancelled before any step runs.
            CheckExist();
            CheckStatusCanRepair();
            // Dictionary.Add throws on a duplicate key, so the six ReceiptStep constants must be
            // distinct.
            var processorMap = new Dictionary<int, IRepairProcessor>();
            processorMap.Add(ReceiptStep.Palletized, unity.Resolve<PalletizedProcessor>());
            processorMap.Add(ReceiptStep.PreQc, unity.Resolve<PreQcProcessor>());
            processorMap.Add(ReceiptStep.Receiving, unity.Resolve<ReceivingProcessor>());
            processorMap.Add(ReceiptStep.Qc, unity.Resolve<ReceivedQcProcessor>());
            processorMap.Add(ReceiptStep.Putaway, unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway.PutawayProcessor>());
            processorMap.Add(ReceiptStep.PtQC, unity.Resolve<PtQcProcessor>());
            var allProcessData = relatedData.GetAllProcess();
            // Steps run in ascending SEQ_NO order. A step code with no entry in the map is
            // skipped, and a step listed twice is repaired twice.
            foreach (var item in allProcessData.OrderBy(n => n.SEQ_NO))
            {
                if (processorMap.ContainsKey(item.EXECUTE_RPSTEP_SC))
                {
                    processorMap[item.EXECUTE_RPSTEP_SC].Repair(Order.RECEIPT_ID);
                }
            }
        }

        private void CheckStatusCanRepair()
        {
            // Only Cancelled blocks repair; closed or received receipts can still be repaired.
            if (Order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("已取消"));
            }
        }
        #endregion

        #region 属性
        private receipt receipt
        {
            get
            {
                // Reads the order from relatedData on every access, so it reflects whatever order
                // is cached at that moment.
                return relatedData.GetOrder();
            }
        }
        /// <summary>
        /// 明细中最大行ID
        /// </summary>
        private decimal maxLineId
        {
            get
            {
                if (!isCreateOrder)
                {
                    var max = repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == ReceiptId, false)
                        .Select(n => n.LINE_ID)
                        .OrderByDescending(n => n)
                        .FirstOrDefault();
                    return max;
                }
                return Decimal.Zero;
            }
        }
        public List<receipt_detail> Details
        {
            get
            {
                // Returns the backing list itself, not a copy, so changes a caller makes affect
                // this service's state; the same holds for the three properties below.
                return details;
            }
        }
        public List<receipt_detail_udf> DetailUdfs
        {
            get
            {
                return detailUdfs;
            }
        }
        public List<receipt_detail_lot> DetailLots
        {
            get
            {
                return detailLots;
            }
        }

        public List<receipt_serial_detail> ReceiptSerialDetails
        {
            get
            {
                return receiptSerialDetails;
            }
        }
        #endregion

        public void SetReceiptOptions(ReceiptOptions options)
        {
            // Replaces any options set earlier; the last call wins.
            this._options = options;
        }
    }
}
