/*
 * Base class for one inbound receipt-detail processing step. It resolves its services from the
 * work context, loads one receipt detail through Init, and then runs Exceute. Exceute calls the
 * subclass's Process, or Cancel when the forward flag is set, then updates the detail, and unless
 * options say otherwise it also updates the receipt header, process record and operation log.
 * Commits only take effect when auto-commit is on or forced. Shared receipt data comes from
 * RelatedData, while per-detail lookups are cached lazily and cleared by Reset on every Init. The
 * setters and EnableUnitOfWorkWrap therefore belong before Init, and Init before Exceute.
 */
using Quantum.FrameWorkCore.Common.Utils;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Service.Common.Processor
{
    public abstract partial class InboundDetailAbstractProcessor : IInboundDetailProcessor
    {

        protected IWmsWorkContext _unity;
        protected SCM.WMS7.Service.Inbound.InboundFunction _inboundfunction;
        protected SCM.WMS7.Service.Inbound.InboundCommonMethod _incommonmethod;
        /// <summary>
        /// Replaces the InboundCommonMethod resolved in the constructor and returns this so setters
        /// can be chained.
        /// </summary>
        public InboundDetailAbstractProcessor SetIncommonmethod(SCM.WMS7.Service.Inbound.InboundCommonMethod incommonmethod)
        {
            _incommonmethod = incommonmethod;
            return this;
        }

        /// <summary>
        /// Replaces the InboundFunction resolved in the constructor and returns this for chaining.
        /// </summary>
        public InboundDetailAbstractProcessor SetInboundFunction(SCM.WMS7.Service.Inbound.InboundFunction inbountfunction)
        {
            _inboundfunction = inbountfunction;
            return this;
        }

        protected WMSUnitOfWork _unitofWork;
        protected UnitOfWorkWrap<Model.Models.scmwmsContext> _unitofWorkWrap;
        protected WMSCrudRepository _repo;
        protected NextNumGenProvide _nextNumGenProvide;
        /// <summary>
        /// Created with the instance; Reset does not clear it.
        /// </summary>
        protected InvTransRecord _invTransRecord = new InvTransRecord();
        private receipt_detail _detail;
        /// <summary>
        /// Set by SetIsForward or Cancel. It makes Exceute call Cancel instead of Process, makes
        /// UpdateOrderProcess mark a finished step New instead of Complete, and makes
        /// CheckReceiptStatus skip the line-status checks.
        /// </summary>
        private bool _isForward = false;
        /// <summary>
        /// False by default, so Commit does nothing unless SetIsAutoCommit(true) was called or
        /// forceCommit is passed.
        /// </summary>
        protected bool _isAutoCommit = false;
        protected CacheSysSetting _sysSetting;
        private CacheOwnerInfo _cacheOwnerInfo;
        private ReceiptRelatedData _relatedData;
        protected ReceiptOptions _options;
        protected ProcessStepManager _stepManager = new ProcessStepManager();

        protected RoleManage.DTO.WHConfigQueryDTO _wh;

        /// <summary>
        /// Loaded for this Step on first read of CurrentOrderProcess and cleared by Reset.
        /// </summary>
        private receipt_process_list _currentOrderProcess;

        protected IOutboundSql _executeSql;

        /// <summary>
        /// Set only by IgnoreStatus; it skips the receipt header checks in CheckReceiptStatus and
        /// is not cleared by Reset.
        /// </summary>
        private bool _isProcessIgnoreStatus = false;

        /// <summary>
        /// Loaded on first read for Order.RECEIPT_ID. Reset does not clear these lists, so they
        /// stay loaded across later Init calls on the same instance.
        /// </summary>
        protected List<putaway_detail> _putawayDetailList;
        protected List<putaway_task_detail> _putawayTaskDetailList;
        protected CacheLotData _cacheLotData;

        /// <summary>
        /// Resolves every collaborator from the context; IOutboundSql is resolved under the name
        /// returned by CommonMethod.GetDatabaseType for this context.
        /// </summary>
        protected InboundDetailAbstractProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            _inboundfunction = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
            _incommonmethod = unity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _repo = unity.Resolve<WMSCrudRepository>();
            _nextNumGenProvide = unity.Resolve<NextNumGenProvide>();
            _sysSetting = unity.Resolve<CacheSysSetting>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _cacheLotData = unity.Resolve<CacheLotData>();
            _wh = unity.GetWh();
            _executeSql = unity.Resolve<IOutboundSql>(CommonMethod.GetDatabaseType(unity));
        }

        /// <summary>
        /// The receipt data set with SetRelatedData, else the cached receipt data of the context.
        /// </summary>
        protected ReceiptRelatedData RelatedData => _relatedData ?? (_relatedData = _unity.Resolve<CacheReceiptRelatedData>());

        protected CacheSysSetting SysSetting => _sysSetting;

        /// <summary>
        /// Makes the processor write through the context's unit of work wrap, whose pending work is
        /// pushed into the unit of work at commit.
        /// </summary>
        public void EnableUnitOfWorkWrap()
        {
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
        }

        /// <summary>
        /// Identifies this processor's receipt step. It selects the step's process record and is
        /// the key under which the step manager registers statuses.
        /// </summary>
        public abstract int Step { get; }
        public abstract string Description { get; }

        protected abstract void Process();
        protected abstract void UpdateDetailInfo();
        protected abstract void UpdateReceiptInfo();

        /// <summary>
        /// Combined with Step by the step manager in UpdateDetailStatus to produce the detail's new
        /// status code.
        /// </summary>
        protected abstract int GetProcessStatus();

        public receipt Order { get => RelatedData.GetOrder(); }
        public receipt_detail Detail
        {
            get { return _detail; }
            protected set
            {
                _detail = value;
            }
        }

        /// <summary>
        /// Looked up by Detail.LINE_ID, so Detail must be set first.
        /// </summary>
        protected receipt_detail_lot DetailLot { get => RelatedData.GetDetailLot(Detail.LINE_ID); }
        protected receipt_process OrderProcess { get => RelatedData.GetOrderProcess(); }

        protected receipt_process_list CurrentOrderProcess
        {
            get
            {
                if (_currentOrderProcess == null)
                {
                    _currentOrderProcess = RelatedData.GetProcess(Step);
                }
                return _currentOrderProcess;
            }
        }
        protected List<receipt_process_list> AllOrderProcess { get => RelatedData.GetAllProcess(); }

        public receipt_transport Transport { get => RelatedData.GetTransports(); }

        public receipt_trade_partner Partner { get => RelatedData.GetPartner(); }
        public receipt_udf Udf { get => RelatedData.GetUdf(); }

        /// <summary>
        /// Creates empty options when none were set.
        /// </summary>
        protected ReceiptOptions Options
        {
            get
            {
                if (_options == null)
                {
                    _options = new ReceiptOptions();
                }
                return _options;
            }
        }

        protected List<putaway_detail> PutawayDetailList
        {
            get
            {
                if (_putawayDetailList == null)
                {
                    _putawayDetailList = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == Order.RECEIPT_ID);
                }
                return _putawayDetailList;
            }
        }

        protected List<putaway_task_detail> PutawayTaskDetailList
        {
            get
            {
                if (_putawayTaskDetailList == null)
                {
                    _putawayTaskDetailList = _repo.GetByQuery<putaway_task_detail>(p => p.RECEIPT_ID == Order.RECEIPT_ID);
                }
                return _putawayTaskDetailList;

            }
        }

        protected owner Owner { get => _cacheOwnerInfo.GetOwner(OwnerId); }
        protected sku Sku { get => _cacheOwnerInfo.GetSku(OwnerId, Detail.SKU_ID); }
        /// <summary>
        /// Prefers the SKU owner over the detail owner; Owner, Sku, SkuRule and UpdataSkuLoc are
        /// all keyed on this value.
        /// </summary>
        protected string OwnerId { get => Detail.SKU_OWNER_ID ?? Detail.OWNER_ID; }
        protected sku_rule SkuRule { get => _cacheOwnerInfo.GetSkuRule(OwnerId, Detail.SKU_ID); }

        protected IWmsWorkContext Unity
        {
            get => _unity;
        }
        public string WhGID
        {
            get => _wh.WH_GID;
        }

        /// <summary>
        /// When true, SetRowTS leaves ROW_VERSION unchanged.
        /// </summary>
        public bool IsUsedNewUpdateOrder { get; set; }

        private List<int> allDetailStatus;
        /// <summary>
        /// Statuses of the other lines plus this detail's current status, which is added only when
        /// not already present. For example, other lines [20, 30] with this detail at 40 give [20,
        /// 30, 40], and with this detail at 30 give [20, 30]. Once built, the list is kept until
        /// Reset, so its content depends on when it is first read.
        /// </summary>
        private List<int> AllDetailStatus
        {
            get
            {
                if (allDetailStatus == null)
                {
                    allDetailStatus = GetAllDetailStatus();
                    if (!allDetailStatus.Contains(Detail.RECEIPT_STATUS_SC))
                    {
                        allDetailStatus.Add(Detail.RECEIPT_STATUS_SC);
                    }
                }
                return allDetailStatus;
            }
        }
        /// <summary>
        /// Overridable source of the other lines' statuses; by default it excludes this detail's
        /// LINE_ID.
        /// </summary>
        protected virtual List<int> GetAllDetailStatus()
        {
            return RelatedData.GetOtherDetailStatus(new[] { Detail.LINE_ID });
        }

        private Dictionary<decimal, decimal> detailReceivedQtyMap;
        protected Dictionary<decimal, decimal> DetailReceivedQtyMap
        {
            get
            {
                if (detailReceivedQtyMap == null)
                {
                    // Loaded once from RelatedData and kept until Reset.
                    detailReceivedQtyMap = RelatedData.GetDetailReceivedQtyMap();
                }
                return detailReceivedQtyMap;
            }
        }

        protected bool IsForward
        {
            get => _isForward;
        }

        protected CacheOwnerInfo CacheOwnerInfo => _cacheOwnerInfo;

        public ProcessStepManager StepManager => _stepManager;

        protected bool IsProcessIgnoreStatus => _isProcessIgnoreStatus;

        /// <summary>
        /// Loads the detail from the repository by receipt id and line id, then continues as
        /// Init(receipt_detail).
        /// </summary>
        public void Init(string receiptId, decimal lineId)
        {
            this.Init(_repo.GetByID<receipt_detail>(receiptId, lineId));
        }

        /// <summary>
        /// Reset runs first so lookups cached for a previous detail cannot leak into this one. A
        /// null detail returns early, leaving nothing registered; CheckExist is what reports that
        /// case later.
        /// </summary>
        public void Init(receipt_detail detail)
        {
            this.Reset();
            this._detail = detail;
            if (this._detail == null)
            {
                return;
            }

            // Registers this processor's system ids under the detail's OWNER_ID, not OwnerId.
            SysSetting.Register(this.Detail.OWNER_ID, this.GenerateSysIds());

            // Gives the step manager every process record of the receipt as description, status
            // and sequence number, where a null SEQ_NO becomes 0.
            _stepManager.Register(Step, AllOrderProcess.Select(n => new ProcessStatusList()
            {
                Descr = n.EXECUTE_RPSTEP_DESCR,
                Status = n.EXECUTE_RPSTEP_SC,
                SeqNo = n.SEQ_NO.GetValueOrDefault()
            }).ToList());

            return;
        }

        /// <summary>
        /// Finds the receipt detail by the LPN row's RECEIPT_ID and RECEIPT_LINE_ID, then registers
        /// it exactly like the other Init overloads.
        /// </summary>
        public void Init(receipt_detail_lpn detail)
        {
            this.Reset();
            this._detail = _repo.GetByID<receipt_detail>(detail.RECEIPT_ID, detail.RECEIPT_LINE_ID);
            if (this._detail == null)
            {
                return;
            }

            SysSetting.Register(this.Detail.OWNER_ID, this.GenerateSysIds());
            _stepManager.Register(Step, AllOrderProcess.Select(n => new ProcessStatusList()
            {
                Descr = n.EXECUTE_RPSTEP_DESCR,
                Status = n.EXECUTE_RPSTEP_SC,
                SeqNo = n.SEQ_NO.GetValueOrDefault()
            }).ToList());
            return;
        }

        /// <summary>
        /// Commits after the step's work and again after the detail update, so the header update
        /// reads committed detail changes when auto-commit is on. No commit follows UpdateOperation
        /// or the post-receipt hook inside this method.
        /// </summary>
        public void Exceute()
        {
            if (IsForward)
            {
                Cancel();
            }
            else
            {
                Process();
            }
            Commit();
            UpdateDetail();
            Commit();

            // A null SyncUpdateOrder counts as true; only an explicit false skips the header,
            // process and operation updates.
            if (Options.SyncUpdateOrder == null || Options.SyncUpdateOrder == true)
            {
                UpdateReceipt();
                Commit();
                UpdateOperation();
                DoSomethingAftherReceipt();
            }
        }

        public void SetIsAutoCommit(bool isAutoCommit)
        {
            this._isAutoCommit = isAutoCommit;
        }

        public void SetIsForward(bool isForward)
        {
            this._isForward = isForward;
        }

        /// <summary>
        /// The non-short-circuit | evaluates both flags, so either one triggers a commit. With the
        /// wrap enabled, its pending work is pushed into the unit of work before that unit commits.
        /// </summary>
        protected virtual void Commit(bool forceCommit = false)
        {
            if (this._isAutoCommit | forceCommit)
            {
                if (this.IsEnableUnitOfWorkWrap)
                {
                    this._unitofWorkWrap.OnlyCommitToUnitOfWork();
                }

                this._unitofWork.Commit();
            }
        }

        public virtual void DoSomethingAftherReceipt()
        {

        }

        /// <summary>
        /// The base implementation only marks the processor as forward; subclasses override it to
        /// do the step's own cancel work.
        /// </summary>
        public virtual void Cancel()
        {
            this._isForward = true;
        }


        /// <summary>
        /// Reads the field rather than Options, so it returns false without creating options when
        /// none were set.
        /// </summary>
        protected bool IsNoCheckPartReceivingWithPalletizedFlow => _options != null && _options.IsNoCheckPartReceivingWithPalletizedFlow;



        public void SetOptions(ReceiptOptions options)
        {
            this._options = options;
        }

        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            this._cacheOwnerInfo = ownerData;
        }

        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            this._relatedData = relatedData;
        }

        /// <summary>
        /// Clears only the per-detail caches; options, related data, settings and the putaway lists
        /// are kept.
        /// </summary>
        protected virtual void Reset()
        {
            _currentOrderProcess = null;
            allDetailStatus = null;
            detailReceivedQtyMap = null;
        }

        /// <summary>
        /// Empty by default; Init registers the returned ids with SysSetting for the detail's
        /// owner.
        /// </summary>
        protected virtual string[] GenerateSysIds()
        {
            return new string[] { };
        }

        /// <summary>
        /// Order matters: the subclass fields are written first, then the status, then a new row
        /// version, and finally the overridable SQL quantity hook.
        /// </summary>
        private void UpdateDetail()
        {
            UpdateDetailInfo();
            UpdateDetailStatus();
            SetRowTS();
            UpdateQtyWithSql();
        }

        protected virtual void UpdateQtyWithSql()
        {

        }

        private void SetRowTS()
        {
            if (IsUsedNewUpdateOrder)
            {
                return;
            }

            Detail.ROW_VERSION = CommonMethod.GenerateUUID();
        }

        /// <summary>
        /// Asks the step manager to map this Step and the subclass's status value to a line status
        /// code.
        /// </summary>
        protected virtual void UpdateDetailStatus()
        {
            Detail.RECEIPT_STATUS_SC = _stepManager.GetStepStatus(Step, this.GetProcessStatus());
        }

        /// <summary>
        /// The header status is computed before the process record, and the process record is
        /// filled with model data last.
        /// </summary>
        protected virtual void UpdateReceipt()
        {
            UpdateReceiptInfo();
            UpdateOrderStatus();
            UpdateOrderProcess();
            CurrentOrderProcess.AutoFillModelData(_unity, true, true);
        }

        protected virtual void UpdateOrderProcess()
        {
            UpdateOrderProcess(AllDetailStatus);
        }

        /// <summary>
        /// If any given status is partial or before this step, the step is Processing; otherwise it
        /// is Complete, or New when forward. New clears both dates. Processing keeps an existing
        /// begin date or sets it to now, and clears the end date. Complete keeps or sets the begin
        /// date and sets the end date to now. The receipt's operation flow text is rebuilt
        /// afterwards from the resulting status.
        /// </summary>
        public virtual void UpdateOrderProcess(List<int> detailStatus)
        {
            receipt_process_list process = CurrentOrderProcess;



            if (_stepManager.HasPartStausOrBeforeStep(detailStatus))
            {
                process.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                process.PROCESS_STATUS = !_isForward ? ProcessStatus.Complete : ProcessStatus.New;
            }
            switch (process.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = null;
                    break;
                case ProcessStatus.Processing:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
                    break;
                case ProcessStatus.Complete:
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    break;

            }


            OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
            process.AutoFillModelData(_unity, true, false);

        }

        public bool IsEnableUnitOfWorkWrap => _unitofWorkWrap != null;

        /// <summary>
        /// Flow text that parses as JSON goes through CommonMethod; any other text uses the
        /// arrow-separated format below.
        /// </summary>
        protected string GenerateOperationFlowStatus()
        {
            if (OrderProcess.RECEIPT_OPERATION_FLOW.IsJson())
            {
                return CommonMethod.JsonGenerateOperationFlowStatus(OrderProcess.RECEIPT_OPERATION_FLOW, CurrentOrderProcess.EXECUTE_RPSTEP_SC, CurrentOrderProcess.PROCESS_STATUS);
            }
            return StrGenerateOperationFlowStatus();
        }

        /// <summary>
        /// Splits the flow on "--&gt;", dropping empty segments, so "A--&gt;--&gt;B" yields two
        /// segments. It then finds the first segment containing "&gt;name&lt;", trying the step
        /// manager's system step name first and the process description second. That segment is
        /// replaced with the step manager's FlowLink filled with the receipt id and the status
        /// template, and the segments are rejoined. For example, in A--&gt;B--&gt;C where only B
        /// contains the name, only B changes; if no segment matches, the text is returned rebuilt
        /// but otherwise unchanged.
        /// </summary>
        private string StrGenerateOperationFlowStatus()
        {
            List<string> list = OrderProcess.RECEIPT_OPERATION_FLOW.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            receipt_process_list process = CurrentOrderProcess;
            string currentFlowStatus = null;
            if (process.PROCESS_STATUS == ProcessStatus.New)
            {
                currentFlowStatus = FlowStatus.New;
            }
            else if (process.PROCESS_STATUS == ProcessStatus.Processing)
            {
                currentFlowStatus = FlowStatus.Processing;
            }
            else if (process.PROCESS_STATUS == ProcessStatus.Complete)
            {
                currentFlowStatus = FlowStatus.Complete;
            }
            else
            {
                // Any process status outside New, Processing and Complete has no flow template, so
                // the step description is reported in the error.
                throw new BusinessException(C.R("Processor_000040") + process.EXECUTE_RPSTEP_DESCR);
            }
            var sourceflowname = process.EXECUTE_RPSTEP_DESCR;
            string sysCodeStepName = _stepManager.SysCodeStepName;
            // The displayed name prefers the system step name and falls back to the process
            // description when that name is empty.
            string flownametemp = string.IsNullOrEmpty(sysCodeStepName) ? sourceflowname : sysCodeStepName;
            // The first entry can be null or empty; such names are skipped in the search loop
            // below.
            List<string> flownames = new List<string>()
            {
                sysCodeStepName
            };
            if (!flownames.Contains(sourceflowname))
            {
                flownames.Add(sourceflowname);
            }
            string flowstr = null;
            foreach (string name in flownames)
            {
                flowstr = string.IsNullOrEmpty(name) ? null : list.FirstOrDefault(f => f.Contains($">{name}<"));
                if (flowstr != null)
                {
                    break;
                }
            }
            if (flowstr != null)
            {
                var index = list.IndexOf(flowstr);
                var linktpl = _stepManager.FlowLink;
                list[index] = string.Format(linktpl, Detail.RECEIPT_ID, string.Format(currentFlowStatus, flownametemp));
            }
            return string.Join("-->", list);
        }

        /// <summary>
        /// Acts only while the order's status is partial or before this step. If AllDetailStatus
        /// holds a single status that is not partial or before the step, the order takes the step's
        /// full status. For example, [40] with 40 as the full status gives Status, while [30, 40]
        /// gives PartStatus, and the step must define a part status or an error is thrown.
        /// </summary>
        protected virtual void UpdateOrderStatus()
        {
            if (_stepManager.HasPartStausOrBeforeStep(Order.RECEIPT_STATUS_SC))
            {
                bool isSameStatus = AllDetailStatus.Count == 1 && !_stepManager.HasPartStausOrBeforeStep(AllDetailStatus.First());
                var stepStatus = _stepManager.StepProcessStatus;
                if (isSameStatus)
                {
                    Order.RECEIPT_STATUS_SC = stepStatus.Status;
                }
                else
                {
                    if (!stepStatus.HasPartStatus)
                    {
                        throw new BusinessException(C.R("Processor_000041"));
                    }
                    Order.RECEIPT_STATUS_SC = stepStatus.PartStatus;
                }
            }
        }

        /// <summary>
        /// Same decision as UpdateOrderStatus but applied to the supplied list, returning the
        /// status instead of writing it, and null when the order is not partial or before this
        /// step.
        /// </summary>
        public int? GetOrderStatus(List<int> detailStatus)
        {
            if (_stepManager.HasPartStausOrBeforeStep(Order.RECEIPT_STATUS_SC))
            {
                bool isSameStatus = detailStatus.Count == 1 && !_stepManager.HasPartStausOrBeforeStep(detailStatus.First());
                var stepStatus = _stepManager.StepProcessStatus;
                if (isSameStatus)
                {
                    return stepStatus.Status;
                }
                else
                {
                    if (!stepStatus.HasPartStatus)
                    {
                        throw new BusinessException(C.R("Processor_000041"));
                    }
                    return stepStatus.PartStatus;
                }
            }
            return null;
        }

        /// <summary>
        /// Guards against an Init that found no detail.
        /// </summary>
        protected void CheckExist()
        {
            if (_detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// Only an IS_ACTIVE value of exactly "Y" passes.
        /// </summary>
        protected void CheckSkuStatus()
        {
            if (Sku.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("SkuNotEnableStateNoAllowOperator"), Sku.SKU_ID));
            }
        }

        /// <summary>
        /// The header checks, for a closed or cancelled receipt plus the InboundFunction check, are
        /// skipped after IgnoreStatus. The line checks are skipped when forward. A fully committed
        /// line is rejected only at the Receiving step, and only when the owner's SYS-10030 setting
        /// is missing, empty or "N". Cancelled and closed lines are always rejected in this path.
        /// </summary>
        protected void CheckReceiptStatus()
        {
            string exceptinfo = null;
            if (!IsProcessIgnoreStatus)
            {
                if (Order.RECEIPT_STATUS_SC == CommonStatus.Closed || Order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                {
                    throw new BusinessException(C.R("Processor_DetailProcessor_000011"));
                }

                _inboundfunction.CheckReceiptStatus(_unity, Detail.RECEIPT_ID, this.Step, _isForward, AllOrderProcess);
            }

            if (_isForward)
            {
                return;
            }


            switch (Detail.RECEIPT_STATUS_SC)
            {
                case LineStatus.FullyCommit:
                    if (Step == ReceiptStep.Receiving)
                    {
                        var ownerSetting = this.CacheOwnerInfo.GetOwnerWorkSetting(Detail.OWNER_ID, "SYS-10030");
                        if (ownerSetting == null || string.IsNullOrEmpty(ownerSetting.VALUE) || ownerSetting.VALUE == "N")
                        {
                            exceptinfo += C.R("Processor_DetailProcessor_000012") + ";"; ;
                        }
                    }
                    break;
                case LineStatus.Cancelled:
                    exceptinfo += C.R("Processor_DetailProcessor_000013") + ";";
                    break;
                case LineStatus.Closed:
                    exceptinfo += C.R("Processor_DetailProcessor_000014") + ";";
                    break;
                default:

                    break;
            }
            if (!string.IsNullOrEmpty(exceptinfo))
            {
                throw new BusinessException(exceptinfo);
            }
        }

        /// <summary>
        /// The operation text defaults to Description and is overridden by Options.Operate when
        /// set; Description is still passed as a separate argument.
        /// </summary>
        protected void UpdateOperation()
        {
            string operate = Description;
            if (!string.IsNullOrEmpty(this.Options.Operate))
            {
                operate = this.Options.Operate;
            }
            this._incommonmethod.ReceiptOperationNew(_detail.RECEIPT_ID, string.Empty, Description, string.Empty, operate, _unity, this._unitofWork);
        }

        /// <summary>
        /// Reserves count inventory transaction numbers from the INV_TRANS sequence.
        /// </summary>
        protected List<string> GetTranIds(int count)
        {
            return _nextNumGenProvide.GetNextNum(NextNumGenService.INV_TRANS, count);
        }

        public void SetSysSetting(CacheSysSetting sysSetting)
        {
            this._sysSetting = sysSetting;
        }

        public void IgnoreStatus()
        {
            this._isProcessIgnoreStatus = true;
        }

        private List<string> tranIds;
        private int tranIdIndex = 0;
        /// <summary>
        /// Null by default; subclasses can return a next step to run automatically.
        /// </summary>
        public virtual int? GetAutoExecNextFlow()
        {
            return null;
        }

        /// <summary>
        /// Must run before FetchInvTranId; it replaces any earlier batch and restarts the cursor at
        /// zero.
        /// </summary>
        protected void PrepareTranIds(int count)
        {
            this.tranIds = GetTranIds(count);
            this.tranIdIndex = 0;
        }

        /// <summary>
        /// Hands out the next count ids and always advances the cursor by count. For example, with
        /// 5 prepared ids, fetching 3 returns ids 0 to 2, and a second fetch of 3 returns only ids
        /// 3 and 4. Calling it before PrepareTranIds throws, because Skip is applied to a null
        /// list.
        /// </summary>
        protected List<string> FetchInvTranId(int count)
        {
            List<string> result = tranIds.Skip(tranIdIndex).Take(count).ToList();
            tranIdIndex += count;
            return result;
        }

        /// <summary>
        /// Looks in the owner cache first, then in the unit of work wrap when it is enabled. If
        /// neither has a row, a new sku_loc for OwnerId and the detail's SKU is inserted through
        /// the wrap or the repository. The callback runs on the found or new row before it is
        /// filled with model data.
        /// </summary>
        protected void UpdataSkuLoc(Action<sku_loc> setLastLocFunc)
        {
            sku_loc tempSkuLoc = this.CacheOwnerInfo.GetSkuLoc(OwnerId, Detail.SKU_ID);
            if (tempSkuLoc == null)
            {
                if (this.IsEnableUnitOfWorkWrap)
                {
                    tempSkuLoc = _unitofWorkWrap.GetByQuery<sku_loc>(q => q.OWNER_ID == OwnerId && q.SKU_ID == Detail.SKU_ID).FirstOrDefault();
                }
            }
            if (tempSkuLoc == null)
            {

                tempSkuLoc = new sku_loc() { OWNER_ID = OwnerId, SKU_ID = Detail.SKU_ID };
                if (this.IsEnableUnitOfWorkWrap)
                {
                    _unitofWorkWrap.Insert(tempSkuLoc);
                }
                else
                {
                    _repo.Insert(tempSkuLoc);
                }
            }
            setLastLocFunc.Invoke(tempSkuLoc);
            tempSkuLoc.AutoFillModelData(_unity, true, true);
        }
    }
}
