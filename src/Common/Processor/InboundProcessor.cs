/*
 * Base class for inbound steps that work on one receipt, its detail line and its lot, and write
 * the resulting status back. Subclasses supply Step, Description and CancelAll; the process
 * records are loaded on first read through Process, AllProcess, CurrentProcess and DetailLot, and
 * Reset drops those caches so the next read reloads them. UpdateCurrentProcess sets a process-list
 * entry's status from quantities or from the receipt header, stamps its start and end times, and
 * saves it through aips. GetReceiptStatus rolls detail statuses up into one header status.
 * GenerateOperationFlowStatus rewrites the receipt's "-->"-separated flow text for the current
 * step.
 */
#region using

using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using static Quantum.FrameWorkCore.QuantumConst;

#endregion using

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 入库接口处理并记录数据库
    /// </summary>
    public abstract partial class InboundProcessor
    {
        /// <summary>
        /// Holds the result of GetCurrentProcess after the first read of Process; Reset clears it.
        /// </summary>
        private receipt_process _process;
        /// <summary>
        /// Holds the result of GetProcesses after the first read of AllProcess; Reset clears it.
        /// </summary>
        private List<receipt_process_list> _allProcess;
        protected List<receipt_detail_history> NewData { get; set; }
        /// <summary>
        /// Set only in Reset, from GetAutoExecNextFlow, whose base version returns null.
        /// </summary>
        private int? _nextAutoExecFlow;
        protected IWmsWorkContext _unity;
        protected InboundFunction _inboundfunction;
        protected InboundCommonMethod _incommonmethod;
        protected receipt _order;
        protected receipt_detail _detail;
        protected receipt_detail_lot _detailLot;
        protected WMSUnitOfWork _unitofWork;
        protected UnitOfWorkWrap<scmwmsContext> newUnitofWork;
        protected CacheReceiptInfo _cacheReceiptInfo;
        protected CacheOwnerInfo _cacheOwnerInfo;
        private bool _isForward;
        /// <summary>
        /// Holds the first AllProcess entry whose step equals Step; the public setter can override
        /// it until Reset clears it.
        /// </summary>
        private receipt_process_list _currentProcess;
        private bool _isInit;
        private bool _changeUnity;
        protected ReceiptOptions _options;
        protected IOutboundSql _executeSql;
        protected StringBuilder _execSql;
        protected bool _ismulexecSql;
        private bool _ismulexecSendMessage;
        private CacheSysSetting _sysSetting;
        protected CrudRepositoryBase aips;
        private bool _isAutoCommit;
        private CacheReceiptRelatedData _relatedData;

        /// <summary>
        /// Only the container and owner cache are set here; _detail, _order, aips and
        /// _incommonmethod must be assigned before any member that reads them is called.
        /// </summary>
        public InboundProcessor(CacheOwnerInfo cacheOwnerInfo)
        {
            _unity = UnityTool.GetUnityContainer();
            _cacheOwnerInfo = cacheOwnerInfo;
        }

        public void SetRelatedData(CacheReceiptRelatedData relatedData)
        {
            _relatedData = relatedData;
        }
        public CacheOwnerInfo CacheOwnerInfo { get { return _cacheOwnerInfo; } }
        public StringBuilder Sql { get { return _execSql; } }
        /// <summary>
        /// Reads _detail directly, so it throws a NullReferenceException when no detail is loaded.
        /// </summary>
        public string DealId { get { return _detail.RECEIPT_ID; } }
        public receipt_detail Detail { get { return _detail; } }
        public int? NextAutoExecFlow { get { return _nextAutoExecFlow; } }
        public bool IsForward { get { return _isForward; } set { _isForward = value; } }

        public abstract void CancelAll(string id);

        public virtual void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
        }

        protected virtual string[] GenerateSysIds()
        {
            return new string[0];
        }

        /// <summary>
        /// A null options object, or a null SyncUpdateOrder, leaves the earlier SyncUpdateOrder
        /// value in place.
        /// </summary>
        public void SetOptions(ReceiptOptions options)
        {
            _options = options;
            if (_options == null)
            {
                return;
            }
            if (options.SyncUpdateOrder.HasValue)
            {
                SyncUpdateOrder = options.SyncUpdateOrder.Value;
            }
        }

        /// <summary>
        /// The three caches are cleared so the next read of Process, AllProcess or CurrentProcess
        /// reloads them; _detailLot is kept.
        /// </summary>
        protected virtual void Reset()
        {
            _nextAutoExecFlow = GetAutoExecNextFlow();
            _allProcess = null;
            _process = null;
            _currentProcess = null;
        }


        /// <summary>
        /// Recomputes the line status from the current Process, then fills the model's audit fields
        /// before it is saved.
        /// </summary>
        protected void UpdateDetailStatus()
        {
            _detail.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(_detail.RECEIPT_ID, _detail.LINE_ID, _unity, _detail, Process, 0, true);
            CommonMethod.AutoFillModelData(_detail, _unity, true, true);

        }

        /// <summary>
        /// 消息发送
        /// </summary>
        public void SendReceivingMessage()
        {
            _incommonmethod.SendReceivingMessage(Order, null);
        }


        /// <summary>
        /// Step 30 compares the summed PALLETIZED_QTY of the details with the header's expected
        /// quantity: with 100 expected, 0 gives New, 40 gives Processing and 100 gives Complete.
        /// Step 40 does the same with TOTAL_RECEIVED_QTY. A PartReceived header still counts as
        /// Processing even when the quantity is full. Steps 50 and 60 copy PT_STATUS_SC. Any other
        /// step keeps its status but still has its dates adjusted.
        /// </summary>
        private void UpdateCurrentProcess(receipt_process_list process, receipt receipt, List<receipt_detail> details)
        {
            decimal? receivedQTy;
            switch (process.EXECUTE_RPSTEP_SC)
            {
                //上架
                case 30:
                    receivedQTy = details.Sum(n => n.PALLETIZED_QTY);
                    if (receivedQTy <= 0)
                    {
                        process.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else if (receivedQTy > 0 && receivedQTy < receipt.TOTAL_EXPECTED_QTY)
                    {
                        process.PROCESS_STATUS = ProcessStatus.Processing;
                    }
                    else
                    {
                        process.PROCESS_STATUS = ProcessStatus.Complete;
                    }
                    break;
                //收货
                case 40:
                    if (receipt.TOTAL_RECEIVED_QTY <= 0)
                    {
                        process.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else
                    {
                        if ((receipt.TOTAL_RECEIVED_QTY > 0 && receipt.TOTAL_RECEIVED_QTY < receipt.TOTAL_EXPECTED_QTY)
                            || receipt.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                        {
                            process.PROCESS_STATUS = ProcessStatus.Processing;
                        }
                        else
                        {
                            process.PROCESS_STATUS = ProcessStatus.Complete;
                        }
                    }
                    break;
                case 60:
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
                case 50:
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
            }
            // New clears both dates. Processing keeps an existing start (or sets it to now) and
            // clears the end. Complete keeps or sets the start and sets the end to now. Other
            // codes leave the dates alone.
            switch (process.PROCESS_STATUS)
            {
                case 10: //new
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = null;
                    break;
                case 20: //Processing
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE != null ? process.EXECUTE_B_DATE : DateTime.Now;
                    break;
                case 30: //Complete
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE != null ? process.EXECUTE_B_DATE : DateTime.Now;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    break;
            }
            CommonMethod.AutoFillModelData(process, _unity, true, true);
            aips.Update(process);
        }

        /// <summary>
        /// Setting SYS-10148 is read for the first detail's owner, or for a null owner when the
        /// list is empty. When it is "Y" and the old status is Received or Closed, the result is
        /// Closed.
        /// </summary>
        private int GetReceiptStatus(ICollection<receipt_detail> details, int oldstatus)
        {
            //收货完关单
            var receiptcloseorder = CacheSysSetting.GetSettingValue(_unity, "SYS-10148", details.FirstOrDefault()?.OWNER_ID);
            if (receiptcloseorder == "Y")
            {
                if (oldstatus == ReceiptStatus.Received || oldstatus == CommonStatus.Closed)
                {
                    return CommonStatus.Closed;
                }
            }
            var newstatus = 0;
            // Open statuses are the distinct codes that are neither Cancelled nor Closed.
            var openStatuses = details.Where(w => !new[] { CommonStatus.Cancelled, CommonStatus.Closed }.Contains(w.RECEIPT_STATUS_SC)).Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();

            if (openStatuses.Count == 0)
            {
                // Every line is cancelled or closed, so the first line's code is used; with no
                // lines at all the result is New.
                newstatus = details.Count > 0 ? details.First().RECEIPT_STATUS_SC : ReceiptStatus.New;
            }
            else if (openStatuses.Count == 1)
            {
                newstatus = openStatuses.First();
            }
            else
            {
                // Despite the variable name, this picks the numerically highest open code. Only
                // Received or PartReceived map to PartReceived; any other mix maps to
                // PartPalletized.
                var minStatus = openStatuses.Max();
                if (minStatus == ReceiptStatus.Received || minStatus == ReceiptStatus.PartReceived)
                {
                    newstatus = ReceiptStatus.PartReceived;
                }
                else
                {
                    newstatus = ReceiptStatus.PartPalletized;
                }
            }
            return newstatus;
        }

        /// <summary>
        /// 记录日志表
        /// </summary>
        /// <param name="operate"></param>
        protected void UpdateOperation(string operate)
        {
            // Logs the step under the receipt id with this processor's Description, through
            // _unitofWork.
            _incommonmethod.ReceiptOperationNew(_detail.RECEIPT_ID, string.Empty, Description, string.Empty, operate, _unity, _unitofWork);
        }

        protected bool SyncUpdateOrder { get; private set; }
        protected bool NeedWorkUnit { get; private set; }
        public receipt Order
        {
            get { return _order; }
        }
        /// <summary>
        /// If GetCurrentProcess returns null, nothing is cached and the lookup runs again on every
        /// read.
        /// </summary>
        protected receipt_process Process
        {
            get
            {
                if (_process == null)
                {
                    _process = GetCurrentProcess();
                }
                return _process;
            }
        }
        protected List<receipt_process_list> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = GetProcesses();
                }
                return _allProcess;
            }
        }
        protected receipt_detail_lot DetailLot
        {
            get
            {
                if (_detailLot == null)
                {
                    _detailLot = GetLot();
                }
                return _detailLot;
            }
        }
        /// <summary>
        /// Yields null when no process entry matches Step.
        /// </summary>
        public receipt_process_list CurrentProcess
        {
            get
            {
                if (_currentProcess == null)
                {
                    _currentProcess = AllProcess.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == Step);
                }
                return _currentProcess;
            }
            set
            {
                _currentProcess = value;
            }
        }
        protected abstract int Step { get; }
        protected abstract string Description { get; }

        public bool ChangeUnity
        {
            get { return _changeUnity; }
            set { _changeUnity = value; }
        }
        protected CacheSysSetting SysSetting
        {
            get { return _sysSetting; }
        }
        /// <summary>
        /// Guards members that dereference _detail by raising a business error when no detail is
        /// loaded.
        /// </summary>
        protected void CheckExist()
        {
            if (_detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// Hook read by Reset; subclasses return the flow to run automatically next.
        /// </summary>
        protected virtual int? GetAutoExecNextFlow()
        {
            return null;
        }
        public void SetNewUnitofWork(UnitOfWorkWrap<scmwmsContext> newUnitofWork)
        {
            this.newUnitofWork = newUnitofWork;
        }

        /// <summary>
        /// Registers every process step with the step manager, then turns CurrentProcess's status
        /// into a FlowStatus template. Any status other than New, Processing or Complete throws.
        /// </summary>
        protected string GenerateOperationFlowStatus()
        {
            ProcessStepManager manager = new ProcessStepManager(ProcessStepManager.IN, _unity);
            manager.Register(Step, AllProcess.Select(n => new ProcessStatusList { Descr = n.EXECUTE_RPSTEP_DESCR, Status = n.EXECUTE_RPSTEP_SC, SeqNo = n.SEQ_NO.GetValueOrDefault() }).ToList());
            // Assumes Process and its RECEIPT_OPERATION_FLOW are present; empty segments are
            // dropped, so "S1-->-->S2" yields two steps.
            var allsteps = Process.RECEIPT_OPERATION_FLOW.Split(new[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var currentProcessList = CurrentProcess;
            string newstatus = null;
            if (currentProcessList.PROCESS_STATUS == ProcessStatus.New)
            {
                newstatus = FlowStatus.New;
            }
            else if (currentProcessList.PROCESS_STATUS == ProcessStatus.Processing)
            {
                newstatus = FlowStatus.Processing;
            }
            else if (currentProcessList.PROCESS_STATUS == ProcessStatus.Complete)
            {
                newstatus = FlowStatus.Complete;
            }
            else
            {
                throw new BusinessException(C.R("Processor_000040") + currentProcessList.EXECUTE_RPSTEP_DESCR);
            }

            var sourceflowname = currentProcessList.EXECUTE_RPSTEP_DESCR;
            var destinationflowname = manager.SysCodeStepName;
            var destinationupdate = (!string.IsNullOrEmpty(destinationflowname) ? destinationflowname : sourceflowname);
            //需要匹配这两个
            var changeflows = new List<string> { destinationflowname };
            if (!changeflows.Contains(sourceflowname))
            {
                changeflows.Add(sourceflowname);
            }

            string matchflow = null;
            foreach (var flowname in changeflows)
            {
                // Each pass searches for the current name in changeflows.
                matchflow = allsteps.FirstOrDefault(f => !string.IsNullOrEmpty(flowname) && f.Contains(string.Format(">{0}<", flowname)));
                // Only the first segment containing ">name<" is replaced, searching names in list
                // order.
                if (matchflow != null)
                {
                    break;
                }
            }
            if (matchflow != null)
            {
                var index = allsteps.IndexOf(matchflow);
                var befflow = manager.FlowLink;
                // FlowLink is filled with the receipt id and the status text, which itself has the
                // chosen name inserted. For example, segments "a>S1<b" and "a>S2<b" with
                // destination S2 leave the first unchanged and replace the second.
                allsteps[index] = string.Format(befflow, _order.RECEIPT_ID, string.Format(newstatus, destinationupdate));
            }
            return string.Join("-->", allsteps);
        }
    }
}
