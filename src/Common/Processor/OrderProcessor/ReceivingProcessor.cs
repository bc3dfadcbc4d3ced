/*
 * Runs the receiving step of an inbound receipt at order level. It groups receiving input by
 * receipt line and hands each line to a single DetailProcessor.ReceivingProcessor, which it
 * re-initialises for every line. Processor receives and CancelProcessor reverses receiving, and
 * both add each line's quantity to totalQty, which the UpdateOrderInfo overrides then apply to the
 * receipt header. History records produced by receiving are kept in data and feed the messages in
 * UpdateOrderStatus and the optional follow-on QC or putaway flow, which runs inline or as one
 * background task per receipt. Repair rebuilds line quantities, line and order statuses and the
 * receiving process record from the stored history records.
 */
using Dapper;
using Quantum.Extentions.Core.Implements;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PostEvent;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessStatus;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System.Data;
using Quantum.FrameWorkCore.Repository.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.Repository;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public partial class ReceivingProcessor : InboundFlowAbstratorProcessor, IRepairProcessor
    {
        /// <summary>
        /// One per-line processor is shared by every line. Each loop iteration sets its data,
        /// options and line through Init before Exceute, so everything a line needs must be set
        /// again on each pass.
        /// </summary>
        private DetailProcessor.ReceivingProcessor detailProcessor;
        /// <summary>
        /// Receiving input grouped by receipt line. Null means nothing was set or ClearProcessData
        /// dropped it; Processor then builds it from detailData, or from all unreceived lines.
        /// </summary>
        private Dictionary<receipt_detail, List<ReceiptDetailHistoryEditDTO>> processDataDic;
        /// <summary>
        /// History records produced per line by the last receiving run, or supplied through
        /// SetData. Reset recreates it empty, and Data, UpdateOrderStatus and the follow-on flows
        /// read it.
        /// </summary>
        private Dictionary<receipt_detail, List<receipt_detail_history>> data;
        /// <summary>
        /// Lines to receive in full when no explicit receiving input is set; ProcessDetails also
        /// returns them in that case.
        /// </summary>
        private List<receipt_detail> detailData;
        private bool updateOrderQtyDirectly;
        /// <summary>
        /// Optional callback run at the very end of Processor, after every line has been received
        /// and the total checked.
        /// </summary>
        private Action customUpdateOtherInfo;
        /// <summary>
        /// Cancel input grouped by receipt line; CancelProcessor reads it through the keys in
        /// processDicKeyOrderBySku.
        /// </summary>
        private Dictionary<receipt_detail, List<receipt_detail_history>> processCancelDataDic;
        /// <summary>
        /// Keys of processCancelDataDic sorted by SKU_ID. CancelProcessor iterates this list rather
        /// than the dictionary, so lines are cancelled in SKU order.
        /// </summary>
        private List<receipt_detail> processDicKeyOrderBySku;
        /// <summary>
        /// Per-line lot attributes keyed by receipt line ID. An entry replaces the detail
        /// processor's lot info for that line only.
        /// </summary>
        private Dictionary<decimal, LotAttributeInfo> _lotInfos;
        /// <summary>
        /// Optional hook that can replace the putaway details built in DoNextAutoExecFlowSync
        /// before tasks are generated from them.
        /// </summary>
        private IPutawayGenerateTaskData customizeGenreatePutawayTaskProcess;
        /// <summary>
        /// Optional location suggestion applied to each generated putaway task. DoNextAutoExecFlow
        /// also hands it to the background tasks.
        /// </summary>
        private IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess;

        public ReceivingProcessor(IWmsWorkContext unity)
            : base(unity)
        {
            // Created here so that the setters which forward to the detail processor (lot info,
            // customize process) work right after construction.
            this.InitDetailProcessor();
        }

        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            // Calling this again keeps the existing instance, because InitDetailProcessor only
            // creates one when the field is null.
            this.InitDetailProcessor();
            return detailProcessor;
        }

        private void InitDetailProcessor()
        {
            if (detailProcessor == null)
                detailProcessor = new DetailProcessor.ReceivingProcessor(unity);
        }

        protected override List<receipt_detail> ProcessDetails
        {
            get
            {
                // Precedence: explicit receiving input comes first, then the list from
                // SetProcessDetailData, then the base class's lines.
                if (processDataDic == null)
                {
                    return detailData == null ? base.ProcessDetails : detailData;
                }
                return processDataDic.Keys.ToList();
            }
        }
        public override int Step
        {
            get { return ReceiptStep.Receiving; }
        }
        public override string Description
        {
            get { return C.R("Processor_DetailProcessor_000009"); }
        }
        /// <summary>
        /// 收货信息
        /// </summary>
        public Dictionary<receipt_detail, List<ReceiptDetailHistoryEditDTO>> ProcessDataDic
        {
            get
            {
                return processDataDic;
            }
        }

        public Action CustomUpdateOtherInfo
        {
            get { return customUpdateOtherInfo; }
            set { customUpdateOtherInfo = value; }
        }

        /// <summary>
        /// 收货后生成的历史数据
        /// </summary>
        public List<receipt_detail_history> Data
        {
            get
            {
                // Flattens every line's history list into one list; DoNextAutoExecFlow regroups it
                // by RECEIPT_ID.
                return this.data.SelectMany(n => n.Value).ToList();
            }
        }

        /// <summary>
        /// 总收货量
        /// </summary>
        public decimal TotalReceivingQty
        {
            get
            {
                return totalQty;
            }
        }

        protected override void Reset()
        {
            base.Reset();
            // Clears the results of an earlier run, so Data and TotalReceivingQty describe only
            // the next run.
            data = new Dictionary<receipt_detail, List<receipt_detail_history>>();
            totalQty = 0;
        }

        protected override void ClearProcessData()
        {
            // Only the receiving input is dropped. The next Processor call rebuilds it from
            // detailData or from the unreceived lines.
            processDataDic = null;
        }



        public void SetProcessData(List<ReceiptDetailHistoryEditDTO> processData)
        {
            // Null or empty input leaves processDataDic null, so Processor falls back to
            // generating the input itself.
            processDataDic = GenerateProcessData(processData);
        }

        public void SetProcessDetailData(List<receipt_detail> receiptDetails)
        {
            // Passing null makes Processor receive every line whose status is not Received.
            this.detailData = receiptDetails;
        }

        public void SetData(List<receipt_detail_history> data)
        {
            // Groups the records by receipt line, so all the lines are fetched in one call and
            // each is matched once.
            var rdhGroup = data.GroupBy(n => n.RECEIPT_LINE_ID);
            var detailIds = rdhGroup.Select(n => n.Key).ToList();
            var details = relatedData.GetDetails(detailIds);
            foreach (var item in rdhGroup)
            {
                var detail = details.FirstOrDefault(n => n.LINE_ID == item.Key);
                if (detail == null)
                {
                    // An unknown line ID stops the call. Lines added to data before it stay there.
                    throw new ArgumentNullException("data", C.R(string.Format("行号{0}不存在", item.Key)));
                }
                this.data.Add(detail, item.ToList());
            }
        }

        public void SetUpdateOrderQtyDirectly(bool updateOrderQtyDirectly)
        {
            this.updateOrderQtyDirectly = updateOrderQtyDirectly;
        }

        public void SetLotAttributeInfo(LotAttributeInfo lotInfo)
        {
            // Sets lot info on the detail processor directly. Processor reads it back through
            // LotInfo before its loop and uses it for any line with no entry in the per-line
            // dictionary.
            detailProcessor.SetLotAttributeInfo(lotInfo);
        }

        public void SetCustomizeProcess(ICustomizeReceivingProcess customizeProcess)
        {
            detailProcessor.SetCustomizeProcess(customizeProcess);
        }

        public void SetLotAttributeInfo(Dictionary<decimal, LotAttributeInfo> lotInfos)
        {
            // Kept here rather than on the detail processor, because Processor picks the entry for
            // each line while it runs.
            _lotInfos = lotInfos;
        }

        public List<ReceiptDetailHistoryEditDTO> GenerateRDH(List<receipt_detail> details)
        {
            var result = new List<ReceiptDetailHistoryEditDTO>();
            if (details == null)
            {
                // Null means the whole order: every line whose status is not Received, so
                // partially received lines are included.
                details = relatedData.GetDetails().Where(n => n.RECEIPT_STATUS_SC != ReceiptStatus.Received).ToList();
            }
            if (details.Count > 0)
            {
                // Called once with all line IDs for its effect on relatedData; the returned value
                // is discarded.
                relatedData.GetDetailLots(details.Select(n => n.LINE_ID).ToArray());
            }
            foreach (var detail in details)
            {
                result.AddRange(GenerateRDH(detail));
            }
            return result;
        }

        public List<ReceiptDetailHistoryEditDTO> GenerateRDH(receipt_detail detail, decimal? qty = null, string lpnId = null, string locId = null, ReceivingSkuDTO receivingSkuDto = null)
        {
            // Init must run first so that GenerateRDH works on this line. qty, lpnId, locId and
            // receivingSkuDto are passed through unchanged, nulls included.
            detailProcessor.Init(detail);
            return detailProcessor.GenerateRDH(qty, lpnId, locId, receivingSkuDto);
        }

        private void CheckHasUnreceived()
        {
            // Raised when no line is left to receive, and reported as the receipt already being
            // fully received.
            if (processDataDic == null || processDataDic.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已收货完成"), C.R("RECEIPT_ID"), Order.RECEIPT_ID));
            }
        }

        /// <summary>
        /// 设置历史数据
        /// </summary>
        /// <param name="processCancelData"></param>
        public void SetCancelProcessData(List<receipt_detail_history> processCancelData)
        {
            processCancelDataDic = GenerateCanlelProcessData(processCancelData);
        }

        private Dictionary<receipt_detail, List<receipt_detail_history>> GenerateCanlelProcessData(List<receipt_detail_history> processCancelHistoryData)
        {
            Dictionary<receipt_detail, List<receipt_detail_history>> result = null;
            // Null or empty input returns null and leaves processDicKeyOrderBySku as it was.
            if (processCancelHistoryData != null && processCancelHistoryData.Count > 0)
            {
                var groupData = processCancelHistoryData.GroupBy(n => n.RECEIPT_LINE_ID);
                result = new Dictionary<receipt_detail, List<receipt_detail_history>>();
                processDicKeyOrderBySku = new List<receipt_detail>();
                List<receipt_detail> allDetails = null;
                // When the number of grouped lines equals the number of loaded lines, the loaded
                // list is used as it is. Otherwise only the matching lines are used; if no lines
                // are loaded, they are fetched by line ID and the first record's RECEIPT_ID.
                if (AllDetails != null && groupData.Count() == AllDetails.Count)
                {
                    allDetails = AllDetails;
                }
                else
                {
                    var lineIds = groupData.Select(n => n.Key).ToArray();
                    allDetails = (AllDetails == null)
                         ? this.GetDetails(lineIds, processCancelHistoryData.First().RECEIPT_ID)
                         : AllDetails.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                }
                foreach (var item in groupData)
                {
                    var detail = allDetails.FirstOrDefault(n => n.LINE_ID == item.Key);
                    // History for a line that cannot be found is dropped without an error, so it
                    // is never cancelled.
                    if (detail != null)
                    {
                        result.Add(detail, item.ToList());
                        processDicKeyOrderBySku.Add(detail);
                    }
                }
                processDicKeyOrderBySku = processDicKeyOrderBySku.OrderBy(n => n.SKU_ID).ToList();
            }
            return result;
        }

        protected override void CancelProcessor()
        {
            // Registers the cancel event code that SaveMessage later logs against the order.
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CANCEL_RECEIVING);
            // In this class IsForward is true when cancelling and false when receiving; both
            // UpdateOrderInfo overrides branch on it.
            this.IsForward = true;
            detailProcessor.SetIsForward(this.IsForward);
            detailProcessor.SetRelatedData(relatedData);
            detailProcessor.SetIsAutoCommit(IsAutoCommit);
            CheckIsSync();
            // Without explicit cancel data, every history record of the order is cancelled.
            if (processCancelDataDic == null)
            {
                processCancelDataDic = GenerateCanlelProcessData(relatedData.GetRDHs().ToList());
            }
            if (processCancelDataDic == null)
            {
                throw new BusinessException("没有需要取消的数据");
            }
            var options = Options;
            // The per-line runs do not sync the order; UpdateOrderInfo updates it from totalQty
            // afterwards.
            options.SyncUpdateOrder = false;
            foreach (var item in processDicKeyOrderBySku)
            {
                // The detail processor is configured in full for every line because all lines
                // share it.
                detailProcessor.SetProcessData(item, Order, IsAutoCommit);
                detailProcessor.SetOptions(options);
                detailProcessor.SetRelatedData(this.relatedData);
                detailProcessor.Init(item);
                detailProcessor.SetCancelProcessorData(processCancelDataDic[item]);
                detailProcessor.Exceute();
                // Example: history records of 5 and 3 for a line add 8 to totalQty. Cancel results
                // are not added to data.
                this.totalQty += detailProcessor.Data.Sum(n => n.RECEIVED_QTY) ?? 0;
            }
        }

        protected override void Processor()
        {
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_RECEIVING);
            // False marks a receiving run; CancelProcessor sets it to true.
            IsForward = false;
            detailProcessor.SetIsForward(IsForward);
            detailProcessor.SetOwnerData(ownerData);
            detailProcessor.SetRelatedData(this.relatedData);
            if (processDataDic == null)
            {
                // Builds default receiving input from detailData, or from all unreceived lines
                // when it is null, then throws if nothing is left to receive.
                processDataDic = GenerateProcessData(this.GenerateRDH(detailData));
                CheckHasUnreceived();
            }
            if (processDataDic == null)
            { return; }
            var myOptions = this.Options;
            myOptions.SyncUpdateOrder = false;
            // Read once before the loop. The loop may give the detail processor a per-line entry,
            // and later lines without an entry must fall back to this original value.
            var lotAttr = detailProcessor.LotInfo;
            foreach (var item in processDataDic)
            {
                var detail = item.Key;
                var dataFromUI = item.Value;
                detailProcessor.SetSysSetting(this.SysSetting);
                detailProcessor.SetOptions(myOptions);
                detailProcessor.SetProcessData(dataFromUI);
                // The lookup key is the RECEIPT_LINE_ID of the line's first record. Every record
                // in the group shares it, because GenerateProcessData groups on that field.
                if (this._lotInfos != null && this._lotInfos.ContainsKey(dataFromUI.First().RECEIPT_LINE_ID))
                {
                    detailProcessor.SetLotAttributeInfo(this._lotInfos[dataFromUI.First().RECEIPT_LINE_ID]);
                }
                else
                {
                    detailProcessor.SetLotAttributeInfo(lotAttr);
                }
                detailProcessor.Init(detail);
                detailProcessor.Exceute();
                // Records this line's history for Data, the messages and the follow-on flows.
                data.Add(detail, detailProcessor.Data);
                this.totalQty += detailProcessor.Data.Sum(n => n.RECEIVED_QTY) ?? 0;
            }
            // Example: two lines receiving 3 and 0 give totalQty 3 and pass. If every line
            // receives 0, the receipt is rejected.
            if (totalQty <= 0)
            {
                throw new BusinessException("入库单" + processDataDic.FirstOrDefault().Key.RECEIPT_ID + "收货失败");
            }
            if (this.customUpdateOtherInfo != null)
            {
                this.customUpdateOtherInfo();
            }
        }

        /// <summary>
        /// For each received record, inserts one receipt_pallets_detail row keyed by the record's
        /// GUID. It does so only when the inbound validation rule that applies has
        /// CALCULATION_SKU_PALLENT set to Y and the SKU has an LPN setting.
        /// </summary>
        private void SetPalletsDetail(List<ReceiptDetailHistoryEditDTO> receiving)
        {
            var repository = this.unity.Resolve<CrudRepository<receipt_pallets_detail>>();
            var skuRepo = this.unity.Resolve<CrudRepository<sku_rule>>();
            var validationInRepo = this.unity.Resolve<CrudRepository<validation_in_rule>>();
            var skuLpnSettingRepo = this.unity.Resolve<CrudRepository<sku_lpn_setting>>();
            var ownerRepo = this.unity.Resolve<CrudRepository<owner>>();
            foreach (var item in receiving)
            {
                var skuModel = skuRepo.GetByID(new object[] { item.OWNER_ID, item.SKU_ID });
                var ownerModel = ownerRepo.GetByID(new object[] { item.OWNER_ID });
                // The SKU's validation rule comes first. The owner's rule is used only when the
                // SKU is not found or has no rule ID.
                if (skuModel != null && !String.IsNullOrEmpty(skuModel.VALIDATION_IN_RULE_ID))
                {
                    if (validationInRepo.GetByID(new object[] { skuModel.VALIDATION_IN_RULE_ID }).CALCULATION_SKU_PALLENT == "Y")
                    {
                        var skuLpnSetting = skuLpnSettingRepo.Get(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID);
                        if (skuLpnSetting != null)
                        {
                            // An existing row for this GUID means the pallet count was already
                            // written, so repeated calls add no second row.
                            var rpdContains = repository.Get(s => s.GUID == item.GUID);
                            if (rpdContains == null)
                            {
                                // PALLET_QTY is the received quantity divided by the standard
                                // per-pallet quantity widened by the tolerance percent, rounded
                                // up. Example: 250 received, STANDARD_NUMBER 100 and
                                // TOLERANCE_RATIO 20 give 250 / 120 = 2.08, so 3 pallets.
                                var receiptPalletDetail = new receipt_pallets_detail
                                {
                                    GUID = item.GUID,
                                    RECEIPT_ID = item.RECEIPT_ID,
                                    RECEIPT_LINE_ID = item.RECEIPT_LINE_ID,
                                    LPN_CODE = skuLpnSetting.LPN_CODE,
                                    LPN_NAME = skuLpnSetting.LPN_NAME,
                                    PALLET_QTY = Math.Ceiling((decimal)(item.RECEIVED_QTY / (skuLpnSetting.STANDARD_NUMBER * (1 + (Decimal)skuLpnSetting.TOLERANCE_RATIO / 100)))),
                                    CREATED_BY = item.CREATED_BY,
                                    CREATED_DATE = item.CREATED_DATE,
                                    UPDATED_BY = item.UPDATED_BY,
                                    UPDATED_DATE = item.UPDATED_DATE,
                                };
                                CommonMethod.AutoFillModelData(receiptPalletDetail, unity);
                                CommonMethod.ConvertNULL(receiptPalletDetail);
                                repository.Insert(receiptPalletDetail);
                            }
                        }
                    }
                }
                else if (ownerModel != null && !String.IsNullOrEmpty(ownerModel.VALIDATION_IN_RULE_ID))
                {
                    // Same steps as the SKU branch, with the rule taken from the owner.
                    if (validationInRepo.GetByID(new object[] { ownerModel.VALIDATION_IN_RULE_ID }).CALCULATION_SKU_PALLENT == "Y")
                    {
                        var skuLpnSetting = skuLpnSettingRepo.Get(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID);
                        if (skuLpnSetting != null)
                        {
                            var rpdContains = repository.Get(s => s.GUID == item.GUID);
                            if (rpdContains == null)
                            {
                                var receiptPalletDetail = new receipt_pallets_detail
                                {
                                    GUID = item.GUID,
                                    RECEIPT_ID = item.RECEIPT_ID,
                                    RECEIPT_LINE_ID = item.RECEIPT_LINE_ID,
                                    LPN_CODE = skuLpnSetting.LPN_CODE,
                                    LPN_NAME = skuLpnSetting.LPN_NAME,
                                    PALLET_QTY = Math.Ceiling((decimal)(item.RECEIVED_QTY / (skuLpnSetting.STANDARD_NUMBER * (1 + (Decimal)skuLpnSetting.TOLERANCE_RATIO / 100)))),
                                    CREATED_BY = item.CREATED_BY,
                                    CREATED_DATE = item.CREATED_DATE,
                                    UPDATED_BY = item.UPDATED_BY,
                                    UPDATED_DATE = item.UPDATED_DATE,
                                };
                                CommonMethod.AutoFillModelData(receiptPalletDetail, unity);
                                CommonMethod.ConvertNULL(receiptPalletDetail);
                                repository.Insert(receiptPalletDetail);
                            }
                        }
                    }
                }
            }
        }
        protected override void UpdateOrderInfo()
        {
            if (IsForward)
            {
                // On a cancel, the header is only updated when something was actually cancelled.
                if (totalQty > 0)
                {
                    detailProcessor.UpdateReceiptInfo(totalQty);
                }
            }
            else
            {
                if (processDataDic != null)
                {
                    // Receiving passes the total together with the last line in processDataDic's
                    // enumeration order.
                    detailProcessor.UpdateReceiptInfo(totalQty, processDataDic.Last().Key);
                }
            }
        }

        protected override void UpdateOrderUdf()
        {
        }

        protected override void UpdateOrderStatus()
        {
            base.UpdateOrderStatus();
            // Uses either the detail processor's SaveMessage, or the other sequence: in-transit
            // update, OMS message for this run's history records, then the receiving message for
            // the order.
            if (detailProcessor.IsUsedNewUpdateOrder)
            {
                detailProcessor.SaveMessage(data.SelectMany(n => n.Value).ToList());
            }
            else
            {
                detailProcessor.UpdateIntransit();
                detailProcessor.SendMessageToOMS(data.SelectMany(n => n.Value).ToList());
                incommonmethod.SendReceivingMessage(this.Order, this.Wh?.WH_GID, IsForward, unitofWorkWrap, null);
            }
        }

        private Dictionary<receipt_detail, List<ReceiptDetailHistoryEditDTO>> GenerateProcessData(List<ReceiptDetailHistoryEditDTO> processData)
        {
            Dictionary<receipt_detail, List<ReceiptDetailHistoryEditDTO>> result = null;
            if (processData != null && processData.Count > 0)
            {
                // Registers the receipt of the first record; every record is treated as belonging
                // to that receipt.
                relatedData.Register(processData.First().RECEIPT_ID);
                var groupData = processData.GroupBy(n => n.RECEIPT_LINE_ID);
                result = new Dictionary<receipt_detail, List<ReceiptDetailHistoryEditDTO>>();
                List<receipt_detail> details = null;
                // Cleared only when there is input. Null or empty input returns null and leaves
                // IsProcessAllData untouched.
                IsProcessAllData = false;
                var detailIds = groupData.Select(n => n.Key).ToArray();
                details = relatedData.GetDetails(detailIds);
                foreach (var item in groupData)
                {
                    var detail = details.FirstOrDefault(n => n.LINE_ID == item.Key);
                    // Records for lines that cannot be found are dropped, so they are not
                    // received.
                    if (detail != null)
                    {
                        result.Add(detail, item.ToList());
                    }
                }
            }
            return result;
        }

        public void SetCustomizeNextFlowGenreatePutawayTaskProcess(IPutawayGenerateTaskData customizeGenreatePutawayTaskProcess)
        {
            this.customizeGenreatePutawayTaskProcess = customizeGenreatePutawayTaskProcess;
        }

        /// <summary>
        /// 收货后自动执行的下个流程: 质检开启时为质检(SYS-10004 开启), 否则上架开启时为上架(SYS-10005 开启)
        /// </summary>
        private int? GetAutoExecNextFlow()
        {
            var process = relatedData.GetOrderProcess();
            // An order with no process record has no follow-on step.
            if (process == null)
            {
                return null;
            }
            // QC is checked first. A QC-enabled receipt returns QC or nothing, depending on
            // SYS-10004, and never falls through to putaway, even when putaway is also enabled.
            if (process.IS_RECEIPT_QC == "Y")
            {
                return Cache.CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10004", Order?.OWNER_ID) ? ReceiptStep.Qc : (int?)null;
            }
            if (process.IS_RECEIPT_PUTAWAY == "Y")
            {
                return Cache.CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10005", Order?.OWNER_ID) ? ReceiptStep.Putaway : (int?)null;
            }
            return null;
        }

        /// <summary>
        /// 同步执行收货后的下个流程(本次收货记录): 质检 -> 生成收货质检; 上架 -> 生成上架明细(经定制的生成上架任务处理),
        /// 自动生成上架任务, 任务库位交给建议库位处理
        /// </summary>
        public void DoNextAutoExecFlowSync()
        {
            var histories = Data;
            if (histories.Count == 0)
            {
                return;
            }
            // The receipt ID comes from the first record, so all records in Data are expected to
            // belong to one receipt.
            var receiptId = histories[0].RECEIPT_ID;
            var nextFlow = GetAutoExecNextFlow();
            if (nextFlow == ReceiptStep.Qc)
            {
                inboundfunction.CreateReceivingQc(histories, unity);
            }
            else if (nextFlow == ReceiptStep.Putaway)
            {
                var putawayProcessor = new PutawayProcessor(unity);
                putawayProcessor.SetProcessData(receiptId);
                // Builds putaway details from this run's history records, for the receipt set on
                // the line above.
                var putawayDetails = putawayProcessor.CreatePutaway(histories);
                if (customizeGenreatePutawayTaskProcess != null)
                {
                    putawayDetails = customizeGenreatePutawayTaskProcess.Exceute(putawayDetails);
                }
                // The hook may return null or an empty list, which ends the flow without
                // generating tasks.
                if (putawayDetails == null || putawayDetails.Count == 0)
                {
                    return;
                }
                putawayProcessor.AutoGeneratePutawayTask(putawayDetails);
                // Suggestion runs after task generation so that it can read each task's TO_LOC.
                if (putawayDetailSuggestLocProcess != null)
                {
                    putawayDetailSuggestLocProcess.SetUnity(unity);
                    var lineIds = putawayDetails.Select(d => d.LINE_ID).ToList();
                    // Loads the generated task details for this receipt and these lines. Each one
                    // is paired with its putaway detail through PT_LINE_ID and LINE_ID and passed
                    // to the suggestion process with the task's location.
                    foreach (var task in repo.GetByQuery<putaway_task_detail>(t => t.RECEIPT_ID == receiptId && lineIds.Contains(t.PT_LINE_ID)))
                    {
                        var detail = putawayDetails.FirstOrDefault(d => d.LINE_ID == task.PT_LINE_ID);
                        if (detail != null)
                        {
                            putawayDetailSuggestLocProcess.Exceute(detail, task.TO_LOC);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 异步执行收货后的下个流程: 每张入库单的本次收货记录在后台任务(新的上下文)中执行 DoNextAutoExecFlowSync
        /// </summary>
        public List<System.Threading.Tasks.Task> DoNextAutoExecFlow()
        {
            var tasks = new List<System.Threading.Tasks.Task>();
            // Copied into a local so every task uses the process that was set at the time of this
            // call.
            var suggestLocProcess = putawayDetailSuggestLocProcess;
            // One task per receipt. receiptId and histories are locals of each iteration, so each
            // closure captures its own group.
            foreach (var group in Data.GroupBy(n => n.RECEIPT_ID))
            {
                var receiptId = group.Key;
                var histories = group.ToList();
                // Each task gets its own context, taskUnity, from unity.RunAsync. The tasks are
                // returned without being awaited, and the caller waits on them.
                tasks.Add(unity.RunAsync(taskUnity => CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptId, histories, suggestLocProcess)));
            }
            return tasks;
        }

        public void SetPutawayDetailSuggestLocProcess(IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess)
        {
            this.putawayDetailSuggestLocProcess = putawayDetailSuggestLocProcess;
        }

        protected override void SaveMessage()
        {
            // Logs the post event under the code registered at the start of Processor or
            // CancelProcessor.
            var order = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<receipt, ReceiptEditDTO>(Order);
            MessageTool.SaveStandardPostEventLog(order);
        }
        protected override void UpdateOrderInfo(decimal totalQty)
        {
            // This local data shadows the history field; it holds only the quantity column to
            // update.
            var data = new Dictionary<string, decimal>
            {
                { "TOTAL_RECEIVED_QTY", totalQty },
            };
            var nStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
            // The flag is !IsForward: true when receiving, false when cancelling.
            CommonMethod.ExecuteUpdateQtySqlCommand(unitofWork, "receipt", data, new Dictionary<string, string> { { "RECEIPT_ID", relatedData.OrderId } }, !IsForward, unitofWorkWrap?.ExecuteSql);

            // RECEIPT_DATE becomes the latest RECEIPT_DATE among this order's lines that are at or
            // past Received and not Cancelled or Closed. When no such line exists, it is set to
            // null.
            DateTime? receiptDate = null;
            if (!IsForward)
            {
                DateTime? maxReceiptDate = Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == relatedData.OrderId && n.RECEIPT_STATUS_SC >= ReceiptStatus.Received && !nStatus.Contains(n.RECEIPT_STATUS_SC)).Max(n => n.RECEIPT_DATE);
                if (maxReceiptDate.HasValue)
                {
                    receiptDate = maxReceiptDate.Value;
                }
            }
            else
            {
                // After a cancel, an existence check on the same filter runs before Max.
                if (Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == relatedData.OrderId && n.RECEIPT_STATUS_SC >= ReceiptStatus.Received && !nStatus.Contains(n.RECEIPT_STATUS_SC)).Take(1).Any())
                {
                    DateTime? maxReceiptDate = Repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == relatedData.OrderId && n.RECEIPT_STATUS_SC >= ReceiptStatus.Received && !nStatus.Contains(n.RECEIPT_STATUS_SC)).Max(n => n.RECEIPT_DATE);
                    if (maxReceiptDate.HasValue)
                    {
                        receiptDate = maxReceiptDate.Value;
                    }
                }
            }
            if (receiptDate != null)
            {
                var dataWhere = new Dictionary<string, object>
                {
                    { "RECEIPT_ID", relatedData.OrderId }
                };
                CommonMethod.ExecuteUpdateSqlCommand(unitofWork, "receipt", new Dictionary<string, object> { { "RECEIPT_DATE", receiptDate.Value } }, dataWhere, unitofWorkWrap?.ExecuteSql);
            }
            else
            {
                var dataWhere = new Dictionary<string, object>
                {
                    { "RECEIPT_ID", relatedData.OrderId }
                };
                // Clears the header date, for example after a cancel leaves no received line.
                CommonMethod.ExecuteUpdateSqlCommand(unitofWork, "receipt", new Dictionary<string, object> { { "RECEIPT_DATE", null } }, dataWhere, unitofWorkWrap?.ExecuteSql);
            }
        }

        public void Repair(string id)
        {
            // Order matters here: lines are fixed first, because the order total sums line
            // quantities, the process status reads that total, and the order status reads the
            // process status.
            RefreshNewRelatedData();
            Init(id);
            CheckExist();
            var processStatus = new ReceiptProcessStatus(aipq as Cache.CacheReceiptRelatedData);
            RepairDetail(processStatus);
            RepireOrder(processStatus);
        }

        private void RepairDetail(IOrderProcessStatus processStatus)
        {
            // A line's received quantity is the sum of all its history records, with null counted
            // as 0.
            var rdhs = relatedData.GetRDHs().GroupBy(n => n.RECEIPT_LINE_ID).ToDictionary(n => n.Key, n => n.Sum(m => m.RECEIVED_QTY ?? 0));
            foreach (var detail in AllDetails)
            {
                RepairDetailQty(detail, rdhs);
                RepairDetailStatus(detail, processStatus);
            }
        }

        private void RepairDetailQty(receipt_detail detail, Dictionary<decimal, decimal> rdhs)
        {
            decimal qty = 0;
            // A line with no history gets 0, because TryGetValue leaves qty at its default when
            // the key is missing.
            rdhs.TryGetValue(detail.LINE_ID, out qty);
            detail.RECEIVED_QTY = qty;
        }

        private void RepairDetailStatus(receipt_detail detail, IOrderProcessStatus processStatus)
        {
            // Closed lines keep their status; their quantity has already been reset by
            // RepairDetailQty.
            if (detail.RECEIPT_STATUS_SC == CommonStatus.Closed)
            {
                return;
            }
            if (detail.RECEIVED_QTY == 0)
            {
                // A line with nothing received changes only when _stepManager reports no step
                // before its current status. It then gets the status that precedes this step for
                // the order's process.
                if (!_stepManager.HasBeforeStep(detail.RECEIPT_STATUS_SC))
                {
                    detail.RECEIPT_STATUS_SC = _stepManager.GetPreviousStatus(Step, processStatus);
                }
            }
            else
            {
                // Example: expected 10 with 10 or more received gives Received; 4 received gives
                // PartReceived.
                detail.RECEIPT_STATUS_SC = detail.RECEIVED_QTY >= detail.EXPECTED_QTY ? ReceiptStatus.Received : ReceiptStatus.PartReceived;
            }
        }

        private void RepireOrder(IOrderProcessStatus processStatus)
        {
            RepireOrderQty();
            RepireProcess();
            RepireOrderStatus(processStatus);
        }

        private void RepireOrderQty()
        {
            // Runs after RepairDetail, so it sums the repaired line quantities.
            Order.TOTAL_RECEIVED_QTY = AllDetails.Sum(n => n.RECEIVED_QTY ?? 0);
        }

        private void RepireProcess()
        {
            var process = relatedData.GetProcess(Step);
            // The process starts over as New with no dates; dates are restored only when something
            // was received.
            process.PROCESS_STATUS = ProcessStatus.New;
            var b = process.EXECUTE_B_DATE;
            var e = process.EXECUTE_E_DATE;
            process.EXECUTE_B_DATE = null;
            process.EXECUTE_E_DATE = null;
            if (Order.TOTAL_RECEIVED_QTY > 0)
            {
                // An existing begin date is kept; only a missing one is set to now.
                process.EXECUTE_B_DATE = b ?? DateTime.Now;
                // Example: lines expecting 10 and 5 with 10 and 3 received leave the process
                // Processing. With 10 and 5 received it is Complete and gets an end date.
                if (AllDetails.Any(n => n.EXPECTED_QTY > n.RECEIVED_QTY))
                {
                    process.PROCESS_STATUS = ProcessStatus.Processing;
                }
                else
                {
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                    process.EXECUTE_E_DATE = e ?? DateTime.Now;
                }
            }
            // The operation-flow value on the order process is regenerated after the status
            // change.
            OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        private void RepireOrderStatus(IOrderProcessStatus processStatus)
        {
            // A Closed order keeps its status.
            if (Order.RECEIPT_STATUS_SC == CommonStatus.Closed)
            {
                return;
            }
            var process = relatedData.GetProcess(Step);
            // New follows the same rule as a line with nothing received. Otherwise Processing maps
            // to PartReceived and Complete to Received.
            if (process.PROCESS_STATUS == ProcessStatus.New)
            {
                if (!_stepManager.HasBeforeStep(Order.RECEIPT_STATUS_SC))
                {
                    Order.RECEIPT_STATUS_SC = _stepManager.GetPreviousStatus(Step, processStatus);
                }
            }
            else
            {
                Order.RECEIPT_STATUS_SC = process.PROCESS_STATUS == ProcessStatus.Processing ? ReceiptStatus.PartReceived : ReceiptStatus.Received;
            }
        }
    }
}
