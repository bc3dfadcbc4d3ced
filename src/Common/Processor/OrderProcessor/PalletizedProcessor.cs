/*
 * Runs the palletizing step of an inbound receipt and its reversal. Rows to palletize are grouped
 * by receipt line into a dictionary keyed by the line's receipt_detail, and each line's rows go to
 * a shared detail processor; each line's result rows are collected per line. Processor uses the
 * new detail processor once it exists, which Prepare always arranges. Otherwise the older
 * processor runs, and it can generate rows by rule when no data was set. CancelProcessor reverses
 * existing LPN records line by line in SKU order, and Repair rebuilds line quantities, line
 * statuses, the process record and the order status from stored LPN records.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.IRepository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessStatus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public class PalletizedProcessor : InboundFlowAbstratorProcessor, IRepairProcessor
    {
        /// <summary>
        /// Created in the constructor, so it is never null; it serves rule-based row generation,
        /// cancelling and the older forward path.
        /// </summary>
        private SCM.WMS7.Service.Common.Processor.DetailProcessor.PalletizedProcessor detailProcessor;
        /// <summary>
        /// Stays null until SetUsingNewVersion; once set, Processor, the dictionary overload of
        /// GenerateRDL and the single-argument SetLotAttributeInfo all switch to it.
        /// </summary>
        private SCM.WMS7.Service.Common.Processor.DetailProcessor.PalletizedProcessorNew detailProcessorNew;
        /// <summary>
        /// Null means no rows were supplied; the older forward path then generates them itself, and
        /// ClearProcessData sets it back to null.
        /// </summary>
        private Dictionary<receipt_detail, List<ReceiptDetailLpnEditDTO>> processDataDic;
        /// <summary>
        /// Result rows per line for the current run; Reset recreates it, and each line is added
        /// once with Dictionary.Add.
        /// </summary>
        private Dictionary<receipt_detail, List<receipt_detail_lpn>> data;
        private List<receipt_detail> detailData;
        private decimal totalQty;
        private bool updateOrderQtyDirectly;//是否直接更新入库单数量

        private Action customUpdateOtherInfo;


        /// <summary>
        /// True by default; while true, the single-detail GenerateRDL ignores its quantity, LPN,
        /// case and location arguments and builds rows by rule.
        /// </summary>
        private bool isCalculationByRule = true;

        public PalletizedProcessor(IWmsWorkContext unity) : base(unity)
        {
            // The older detail processor is built eagerly, so code that dereferences it directly
            // can rely on it existing.
            InitDetailProcessor();
        }

        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            InitDetailProcessor();
            return detailProcessor;
        }

        private void InitDetailProcessor()
        {
            if (detailProcessor == null)
                detailProcessor = new SCM.WMS7.Service.Common.Processor.DetailProcessor.PalletizedProcessor(unity);
        }

        private void InitDetailProcessorNew()
        {
            if (detailProcessorNew == null)
                detailProcessorNew = new SCM.WMS7.Service.Common.Processor.DetailProcessor.PalletizedProcessorNew(unity, new Quantum.FrameWorkCore.BaseClass.Service.BaseService(), unity.Resolve<SCM.WMS7.Service.Common.EFEx.ITemporaryInsertData<lpn>>());
        }

        /// <summary>
        /// 用于测试新版码盘
        /// </summary>
        public void SetUsingNewVersion()
        {
            InitDetailProcessorNew();
            // Replaces the detail processor held by the base class, so base logic that uses
            // detailProcess works with the new processor as well.
            detailProcess = detailProcessorNew;
        }

        protected override List<receipt_detail> ProcessDetails
        {
            get
            {
                //码盘取消需要用到此方法
                if (processDataDic == null)
                {
                    // Precedence is the supplied dictionary's keys, then the list from
                    // SetProcessDetailData, then the base class's own list.
                    return detailData ?? base.ProcessDetails;
                }
                return processDataDic.Keys.ToList();
            }
        }

        public override int Step
        {
            get
            {
                return ReceiptStep.Palletized;
            }
        }

        public override string Description
        {
            get
            {
                return "码盘".R();
            }
        }

        public Dictionary<receipt_detail, List<ReceiptDetailLpnEditDTO>> ProcessDataDic
        {
            get
            {
                return processDataDic;
            }
        }

        public Action CustomUpdateOtherInfo { get => customUpdateOtherInfo; set => customUpdateOtherInfo = value; }

        public List<receipt_detail_lpn> Data
        {
            get
            {
                // Flattens the collected rows in dictionary order.
                return data.SelectMany(n => n.Value).ToList();
            }
        }

        protected override void Reset()
        {
            //汇总集合
            base.Reset();
            // A fresh dictionary per run keeps results from piling up across runs and keeps
            // Dictionary.Add from failing on a line seen in a previous run.
            data = new Dictionary<receipt_detail, List<receipt_detail_lpn>>();
            totalQty = 0;
        }

        protected override void ClearProcessData()
        {
            processDataDic = null;
        }

        /// <summary>
        /// 用于外部设置数据源
        /// </summary>
        /// <param name="processData"></param>
        public void SetProcessData(List<ReceiptDetailLpnEditDTO> processData)
        {
            // Grouping happens at once: the receipt is registered with aipq and its lines are
            // loaded now, so the related data must be ready before this call.
            processDataDic = GenerateProcessData(processData);
        }

        //用于外部设置detail[如果是发货，detail不是全部数据]
        public void SetProcessDetailData(List<receipt_detail> receiptDetails)
        {
            detailData = receiptDetails;
        }

        public void SetUpdateOrderQtyDirectly(bool updateOrderQtyDirectly)
        {
            this.updateOrderQtyDirectly = updateOrderQtyDirectly;
        }
        public void SetLotAttributeInfo(LotAttributeInfo lotInfo)
        {
            // Lot information goes to whichever processor is in use; the new one takes priority
            // once it exists.
            if (detailProcessorNew != null)
            {
                detailProcessorNew.SetLotAttributeInfo(lotInfo);
                return;
            }
            detailProcessor.SetLotAttributeInfo(lotInfo);
        }
        
        private Dictionary<decimal, LotAttributeInfo> _lotInfos;

        /// <summary>
        /// 按sku的批次属性生成RDL产生不同批次要走不同的批次规则.如果SKU暂时没有批次规则,则ID赋值SKU.[测试码盘时使用]
        /// key:dic_lottable01.ID
        /// </summary>
        /// <param name="lotInfos"></param>
        public void SetLotAttributeInfo(Dictionary<decimal, LotAttributeInfo> lotInfos)
        {
            // Read only by the older forward path, which looks up each line by the first row's
            // RECEIPT_LINE_ID; lines not found get the default lot info.
            _lotInfos = lotInfos;
        }

        public void NotCalculationPalletizedByRule()
        {
            isCalculationByRule = false;
        }

        public List<ReceiptDetailLpnEditDTO> GenerateRDL(Dictionary<receipt_detail, decimal> processData, InvKeyDTO invKey = null)
        {
            //规则发生了改变,方法改变.为了保证代码一致性,暂时做成特殊处理
            if (detailProcessorNew == null) {
                // Without the new processor, no rows are produced and the input is ignored.
                return new List<ReceiptDetailLpnEditDTO>();
            }
            List<ReceiptDetailLpnEditDTO> result = new List<ReceiptDetailLpnEditDTO>();

            foreach (var item in processData)
            {
                var detail = item.Key;
                // The same processor instance is re-initialised for each detail before it
                // generates that detail's quantity.
                detailProcessorNew.Init(detail);
                result.AddRange(detailProcessorNew.GenerateRDL(item.Value, invKey));
            }
            return result;
        }

        public List<ReceiptDetailLpnEditDTO> GenerateRDL(List<receipt_detail> details)
        {
            List<ReceiptDetailLpnEditDTO> rs = new List<ReceiptDetailLpnEditDTO>();
            //根据order LINE ID生成RDL
            if (details == null)
            {
                // With no details given, every line of the receipt is used except those that are
                // Received, Cancelled or Closed.
                var exFilterStatus = new List<int>() { ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
                details = aipq.GetDetails().Where(n => !exFilterStatus.Contains(n.RECEIPT_STATUS_SC)).ToList();
            }
            
            if (details.Count > 0)
            {
                // Loads lots for all lines in one call before generating rows line by line; an
                // empty list skips this.
                aipq.GetDetailLots(details.Select(n => n.LINE_ID).ToArray());
            }

            foreach (var detail in details)
            {
                rs.AddRange(GenerateRDL(detail));
            }
            return rs;
        }
        
        public List<ReceiptDetailLpnEditDTO> GenerateRDL(receipt_detail detail, decimal? qty = null, string lpnId = null, string caseId = null, string locId = null, ReceivingSkuDTO receivingSkuDto = null)
        {
            detailProcessor.Init(detail);
            if (isCalculationByRule)
            {
                return detailProcessor.GenerateRDLByRule();
            }
            return detailProcessor.GenerateRDL(qty, lpnId, caseId, locId, receivingSkuDto);
        }

        

        private void CheckHasUnreceived()
        {
            // Reaching this with no data means no line produced rows, so the receipt is reported
            // as already palletized.
            if (processDataDic == null || processDataDic.Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]已码盘完成".R(), "RECEIPT_ID".R(), Order.RECEIPT_ID));
            }
        }

        #region 码盘取消

        private Dictionary<receipt_detail, List<receipt_detail_lpn>> processCancelDataDic;
        /// <summary>
        /// Keys of the cancel dictionary sorted by SKU_ID; CancelProcessor walks this list, so it
        /// sets the order in which lines are cancelled.
        /// </summary>
        private List<receipt_detail> processDicKeyOrderBySku;

        /// <summary>
        /// 设置需要处理的码盘取消数据
        /// </summary>
        /// <param name="processCancelData"></param>
        public void SetCancelProcessData(List<receipt_detail_lpn> processCancelData)
        {
            processCancelDataDic = GenerateCancelProcessData(processCancelData);
        }

        private Dictionary<receipt_detail, List<receipt_detail_lpn>> GenerateCancelProcessData(List<receipt_detail_lpn> processCancelHistoryData)
        {
            Dictionary<receipt_detail, List<receipt_detail_lpn>> result = null;
            if (processCancelHistoryData != null && processCancelHistoryData.Count > 0)
            {
                var groups = processCancelHistoryData.GroupBy(n => n.RECEIPT_LINE_ID);
                result = new Dictionary<receipt_detail, List<receipt_detail_lpn>>();
                processDicKeyOrderBySku = new List<receipt_detail>();
                List<receipt_detail> rds = null;
                // When the number of lines matches AllDetails, the full list is reused; the lookup
                // below still matches each group by LINE_ID.
                if (AllDetails != null && groups.Count() == AllDetails.Count)
                {
                    rds = AllDetails;
                }
                else
                {
                    //此处如果需要更新其它属性需要调用GetDetail
                    var lineIds = groups.Select(n => n.Key).ToArray();
                    // Without AllDetails, lines are fetched by id using the first record's
                    // RECEIPT_ID, so all records are taken to belong to one receipt.
                    rds = AllDetails == null ? GetDetails(lineIds,processCancelHistoryData.First().RECEIPT_ID) : AllDetails.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                }
                foreach (var item in groups)
                {
                    var rd = rds.FirstOrDefault(n => n.LINE_ID == item.Key);
                    // A group whose line is not found is dropped from both the dictionary and the
                    // ordered list.
                    if (rd != null)
                    {
                        result.Add(rd, item.ToList());
                        processDicKeyOrderBySku.Add(rd);
                    }
                }
                processDicKeyOrderBySku = processDicKeyOrderBySku.OrderBy(n => n.SKU_ID).ToList();
            }
            // Null for null or empty input, which CancelProcessor treats as nothing to cancel.
            return result;

        }

        protected override void CancelProcessor()
        {
            // Cancelling runs forward with IsDeduct set to true, while palletizing runs with
            // IsForward and IsDeduct both false.
            IsForward = true;
            detailProcessor.SetIsForward(IsForward);
            detailProcessor.SetRelatedData(aipq);
            detailProcessor.SetIsAutoCommit(IsAutoCommit);
            detailProcessor.IsDeduct = true;
            detailProcessor.IsUpdateSourceDetail = true;
            CheckIsSync();
            if (processCancelDataDic == null)
            {
                // With nothing supplied, every stored LPN record of the receipt is cancelled.
                processCancelDataDic = GenerateCancelProcessData(aipq.GetRDLs());
            }
            if (processCancelDataDic == null)
            {
                throw new BusinessException("没有需要取消的数据");
            }
            var options = Options;
            // Each detail run is told not to sync the order, so the order is not updated once per
            // line.
            options.SyncUpdateOrder = false;
            foreach (var receipt_detail in processDicKeyOrderBySku)
            {
                detailProcessor.SetProcessData(receipt_detail, Order, IsAutoCommit);
                detailProcessor.SetOptions(options);
                detailProcessor.SetRelatedData(aipq);
                detailProcessor.Init(receipt_detail);
                // The ordered list holds the same objects used as dictionary keys, so the indexer
                // finds each line's records.
                detailProcessor.SetCancelProcessorData(processCancelDataDic[receipt_detail]);
                detailProcessor.Exceute();
                // Requires Reset to have created data; the cancelled records themselves are
                // collected as the result.
                data.Add(receipt_detail, processCancelDataDic[receipt_detail]);
            }
        }
        #endregion

        protected override void Processor()
        {
            IsForward = false;
            if (detailProcessorNew != null)
            {
                // Unlike the older path, the new path does nothing when no rows were supplied; it
                // never generates its own rows.
                if (processDataDic == null) return;
                detailProcessorNew.EnableUnitOfWorkWrap();
                // As the lines of the rule-based branch below: the order is updated once, by this processor.
                var newOptions = Options;
                newOptions.SyncUpdateOrder = false;
                foreach (var item in processDataDic)
                {
                    var detail = item.Key;
                    var processData = item.Value;
                    detailProcessorNew.SetOptions(newOptions);
                    detailProcessorNew.SetProcessData(processData);
                    detailProcessorNew.Init(detail);
                    detailProcessorNew.Exceute();
                    // The result is read straight after each run, because the same processor
                    // instance handles every line.
                    data.Add(detail, detailProcessorNew.Data);
                }
                return;
            }
            detailProcessor.IsDeduct = false;
            detailProcessor.SetIsForward(IsForward);
            detailProcessor.SetOwnerData(ownerData);
            detailProcessor.SetRelatedData(aipq);
            detailProcessor.SetIsAutoCommit(IsAutoCommit);
            detailProcessor.IsNewUpdateStatus = true;
            //码盘结果处理器需要所有明细 因为明细状体要更改
            detailProcessor.IsUpdateSourceDetail = true;

            if (processDataDic == null)
            {
                // Rows are generated for ProcessDetails and then grouped; if none come out,
                // CheckHasUnreceived throws.
                processDataDic = GenerateProcessData(GenerateRDL(ProcessDetails));
                CheckHasUnreceived();
            }
            if (processDataDic == null) return;
            var options = Options;
            options.SyncUpdateOrder = false;

            // Captured before the loop so that a line without its own lot info goes back to the
            // original one rather than keeping the previous line's.
            var defLotInfo = detailProcessor.LotInfo;
            foreach (var item in processDataDic)
            {
                var detail = item.Key;
                var processData = item.Value;
                detailProcessor.SetSysSetting(SysSetting);
                detailProcessor.SetOptions(options);
                detailProcessor.SetProcessData(processData);
                //处理批次属性
                if (_lotInfos != null && _lotInfos.ContainsKey(processData.First().RECEIPT_LINE_ID ?? 0))
                {
                    detailProcessor.SetLotAttributeInfo(_lotInfos[processData.First().RECEIPT_LINE_ID ?? 0]);
                }
                else
                {
                    detailProcessor.SetLotAttributeInfo(defLotInfo);
                }
                
                detailProcessor.Init(detail);
                detailProcessor.Exceute();
                data.Add(detail, detailProcessor.Data);
            }
        }


        private Dictionary<receipt_detail, List<ReceiptDetailLpnEditDTO>> GenerateProcessData(List<ReceiptDetailLpnEditDTO> processData)
        {
            Dictionary<receipt_detail, List<ReceiptDetailLpnEditDTO>> result = null;
            if (processData != null && processData.Count > 0)
            {

                // 注册Lot
                aipq.Register(processData.First().RECEIPT_ID, null, null, null);
                var groups = processData.GroupBy(n => n.RECEIPT_LINE_ID);
                result = new Dictionary<receipt_detail, List<ReceiptDetailLpnEditDTO>>();
                List<receipt_detail> rds = null;
                //通过界面码盘的时候只有部分的数据需要传递全部的RDL
                IsProcessAllData = false;
                //此处如果需要更新其它属性需要调用GetDetail
                var lineIds = groups.Select(n => n.Key.GetValueOrDefault()).ToArray();
                rds = aipq.GetDetails(lineIds);
                foreach (var item in groups)
                {
                    var rd = rds.FirstOrDefault(n => n.LINE_ID == item.Key);
                    if (rd != null)
                    {
                        result.Add(rd, item.ToList());
                    }
                }

            }
            return result;
        }

        protected override void SaveMessage()
        {
        }


        protected override void UpdateOrderInfo()
        {
        }

        protected override void UpdateOrderUdf()
        {

        }

        /// <summary>
        /// Lines are repaired before the order because RepireProcess reads the repaired
        /// PALLETIZED_QTY of every line; the status helper gets aipq cast to the cache type.
        /// </summary>
        public void Repair(string id)
        {
            RefreshNewRelatedData();
            Init(id);
            CheckExist();
            var processStatus = new ReceiptProcessStatus(aipq as Cache.CacheReceiptRelatedData);
            RepairDetail(processStatus);
            RepireOrder(processStatus);
        }

        private void RepairDetail(IOrderProcessStatus processStatus)
        {
            var detailLpns = aipq.GetRDLs().GroupBy(n => n.RECEIPT_LINE_ID).ToDictionary(n => n.Key, n => n.Sum(m => m.PALLETIZED_QTY.GetValueOrDefault()));
            foreach (var receipt_detail in AllDetails)
            {
                RepairDetailQty(receipt_detail, detailLpns);
                RepairDetailStatus(receipt_detail, processStatus);
            }
        }

        private void RepairDetailQty(receipt_detail detail, Dictionary<decimal, decimal> detailLpns)
        {
            decimal lpnQty = 0;
            // A line with no records gets 0 through the default out value.
            detailLpns.TryGetValue(detail.LINE_ID, out lpnQty);
            detail.PALLETIZED_QTY = lpnQty;
        }
        private void RepairDetailStatus(receipt_detail detail, IOrderProcessStatus processStatus)
        {
            // Closed lines keep their status and are not touched.
            if (detail.RECEIPT_STATUS_SC == CommonStatus.Closed)
            {
                return;
            }
            if (detail.PALLETIZED_QTY == 0)
            {
                // With nothing palletized, the status goes back to the previous step's status
                // unless it already sits before this step.
                if (!_stepManager.HasBeforeStep(detail.RECEIPT_STATUS_SC))
                {
                    detail.RECEIPT_STATUS_SC = (int)_stepManager.GetPreviousStatus(Step, processStatus);
                }
            }
            else
            {
                // Expected 10 with 10 palletized gives Palletized; with 4 palletized it gives
                // PartPalletized.
                detail.RECEIPT_STATUS_SC = (detail.PALLETIZED_QTY >= detail.EXPECTED_QTY) ? ReceiptStatus.Palletized : ReceiptStatus.PartPalletized;
            }
        }

        private void RepireOrder(IOrderProcessStatus processStatus)
        {
            RepireProcess();
            RepireOrderStatus(processStatus);
        }

        private void RepireProcess()
        {
            var process = aipq.GetProcess(Step);
            process.PROCESS_STATUS = ProcessStatus.New;
            // The stored dates are kept before both are cleared, so a process that stays active
            // gets its old dates back.
            var processEndTime = process.EXECUTE_B_DATE;
            var processBeginTime = process.EXECUTE_E_DATE;
            process.EXECUTE_B_DATE = null;
            process.EXECUTE_E_DATE = null;
            // If no line has a palletized quantity, the process stays New with no dates.
            if (AllDetails.Any(n => n.PALLETIZED_QTY > 0))
            {
                process.EXECUTE_B_DATE = processEndTime ?? DateTime.Now;
                // If any line is still short, the process is Processing with only a start date;
                // otherwise it is Complete and gets an end date too, using now where none was
                // stored.
                if (AllDetails.Any(n => n.EXPECTED_QTY > n.PALLETIZED_QTY))
                {
                    process.PROCESS_STATUS = ProcessStatus.Processing;
                }
                else
                {
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                    process.EXECUTE_E_DATE = processBeginTime ?? DateTime.Now;
                }
            }
            // The operation-flow value is rebuilt after this process status changes.
            OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        private void RepireOrderStatus(IOrderProcessStatus processStatus)
        {
            // Closed orders are left as they are.
            if (Order.RECEIPT_STATUS_SC == CommonStatus.Closed)
            {
                return;
            }
            var process = aipq.GetProcess(Step);
            if (process.PROCESS_STATUS == ProcessStatus.New)
            {
                if (!_stepManager.HasBeforeStep(Order.RECEIPT_STATUS_SC))
                {
                    Order.RECEIPT_STATUS_SC = (int)_stepManager.GetPreviousStatus(Step, processStatus);
                }
            }
            else
            {
                // Processing maps to PartPalletized and Complete maps to Palletized.
                Order.RECEIPT_STATUS_SC = (process.PROCESS_STATUS == ProcessStatus.Processing) ? ReceiptStatus.PartPalletized : ReceiptStatus.Palletized;
            }
        }


        public override void Prepare(ReceiptOptions options)
        {
            //强制修改为新版码盘
            SetUsingNewVersion();
            // As a result, every run prepared this way takes the new branch in Processor and sends
            // lot info to the new processor.
            base.Prepare(options);
        }
    }
}
