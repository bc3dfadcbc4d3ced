/*
 * Runs one step of a receipt's inbound process: it loads the receipt through the shared
 * related-data object (aipq), validates it, runs the subclass's forward or cancel work, then
 * recomputes the header status, the step's process row and the operation-flow string, and logs an
 * operation. Exceute fixes the order: Init resets cached state and registers the receipt, the
 * checks run, then Processor or CancelProcessor, an optional commit, the header and operation
 * updates, a second commit and the cleanup. The order, details and process rows are read from aipq
 * on every access, while the detail-status list and SKU ids are cached per run until Reset clears
 * them. SetIsAutoCommit passes the commit mode down to the detail processor, and when auto-commit
 * is off it also switches that processor to a wrapped unit of work.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Manager;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DataStorageProcessor;
using SCM.Contract.WMS7.IService;
using SCM.CoreFramwork.DbHelper;
using SCM.CoreFramwork.Extensions;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    public abstract partial class InboundFlowAbstratorProcessor : IInboundFlowProcessor, IHasOwnerData, IHasSysSetting
    {
         /// <summary>
         /// Work context that every collaborator is resolved from in the constructor, and that
         /// operation logging and auto-fill calls are given.
         /// </summary>
         protected readonly IWmsWorkContext unity;
        private BaseService baseService;
        protected InboundFunction inboundfunction;
        protected InboundCommonMethod incommonmethod;
        protected UnitOfWork<Model.Models.scmwmsContext> unitofWork;
        protected UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap;
        protected CrudRepositoryBase repo;
        private Cache.CacheSysSetting sysSetting;
        /// <summary>
        /// Cached receipt data (order, UDF, details, process rows). It can be swapped through
        /// SetRelatedData, relatedData or RefreshNewRelatedData, and every property that reads the
        /// receipt follows the current instance.
        /// </summary>
        protected ReceiptRelatedData aipq;
        protected CacheOwnerInfo ownerData;
        private string orderId;
        private List<string> skuIds;
        //是否正向
        private bool isForward;
        /// <summary>
        /// When true, CheckShippingOrderStatus skips the step-order check but still rejects closed
        /// and cancelled receipts.
        /// </summary>
        private bool isProcessIgnoreStatus;
        /// <summary>
        /// Defaults to false, so a plain Exceute commits nothing unless SetIsAutoCommit(true) was
        /// called.
        /// </summary>
        private bool isAutoCommit;
        private List<Model.Models.shipping_operation> operations;

        /// <summary>
        /// 返回进程详细进程管理对象
        /// </summary>
        protected InboundDetailAbstractProcessor detailProcess;
        /// <summary>
        /// Stays null until SetOptions runs or the Options getter creates a default. Reset does not
        /// clear it, so it carries over to the next receipt.
        /// </summary>
        private ReceiptOptions options;
        /// <summary>
        /// 是否检查进程明细(某些进程无需检查)
        /// </summary>
        protected bool isCheckProcessDetails;
        /// <summary>
        /// 进程步骤管理对象
        /// </summary>
        protected ProcessStepManager _stepManager;
        /// <summary>
        /// 入库工用類
        /// </summary>
        protected InboundCommonMethod _incommonmethod;

        /// <summary>
        /// Quantity stored by ResetToUpdateOrder and exposed as totalQty. Reset sets it back to 0.
        /// </summary>
        protected decimal aipr;

        #region 需要初始化的属性

        /// <summary>
        /// 是否每笔明细单独更新单头
        /// </summary>
        private bool isUpdateOrder = true;

        /// <summary>
        /// Filled lazily by AllDetailStatus, once per run. Reset sets it back to null so the next
        /// receipt recomputes it.
        /// </summary>
        private List<int> allDetailStatus;

        #endregion 需要初始化的属性

        private WHConfigQueryDTO wh;

        /// <summary>
        /// ResolveDetailProcess is called last, as a virtual call during base construction. An
        /// override therefore sees derived fields set by initializers but not fields set in the
        /// derived constructor body.
        /// </summary>
        protected InboundFlowAbstratorProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.baseService = new BaseService();
            this.inboundfunction = unity.Resolve<InboundFunction>();
            this.incommonmethod = unity.Resolve<InboundCommonMethod>();
            this._incommonmethod = this.incommonmethod;
            this.unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            this.unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.sysSetting = unity.Resolve<Cache.CacheSysSetting>();
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.wh = unity.GetWh();
            // The work context's cache instance is the default data source. InitProcess
            // re-resolves it, and SetRelatedData can replace it.
            this.aipq = unity.Resolve<Cache.CacheReceiptRelatedData>();
            this._stepManager = new ProcessStepManager(ProcessStepManager.IN, unity);
            this.detailProcess = ResolveDetailProcess();
        }

        public abstract int Step { get; }
        public abstract string Description { get; }

        /// <summary>
        /// 执行进程
        /// </summary>
        protected abstract void Processor();

        /// <summary>
        /// 更新单头信息
        /// </summary>
        protected abstract void UpdateOrderInfo();

        /// <summary>
        /// 更新单头UDF
        /// </summary>
        protected abstract void UpdateOrderUdf();




        /// <summary>
        /// 单头数据
        /// </summary>
        public Model.Models.receipt Order
        {
            get
            {
                // Read from aipq on each access, so it reflects whatever receipt was last
                // registered there, or null if none was.
                return aipq.GetOrder();
            }
        }


        /// <summary>
        /// UDF 数据
        /// </summary>
        public Model.Models.receipt_udf Udf
        {
            get
            {
                return aipq.GetUdf();
            }
        }

        /// <summary>
        /// 解析步骤详细进程对象
        /// </summary>

        protected abstract InboundDetailAbstractProcessor ResolveDetailProcess();
        /// <summary>
        /// <see langword="true" /> 时 一些不取消的进程 会自动执行 
        /// <para>比如:ReceiptProcess:取消入库上架完成时,会自动执行取消入库收货的进程</para>
        /// </summary>
        public virtual bool IsAutoExceuteNext => false;
        /// <summary>
        /// 是否正向处理
        /// </summary>
        protected bool IsForward
        {
            get
            {
                return isForward;
            }
            set
            {
                isForward = value;
            }
        }

        /// <summary>
        /// 是否处理忽略状态
        /// </summary>
        protected bool IsProcessIgnoreStatus
        {
            get
            {
                return isProcessIgnoreStatus;
            }
            set
            {
                isProcessIgnoreStatus = value;
            }
        }

        protected Model.Models.owner Owner
        {
            get
            {
                // Returns null when no receipt is loaded, instead of failing on OWNER_ID.
                if (Order == null)
                {
                    return null;
                }
                return this.ownerData.GetOwner(Order.OWNER_ID);
            }
        }

        /// <summary>
        /// 当前入库单所有的明细
        /// </summary>
        public List<Model.Models.receipt_detail> AllDetails
        {
            get
            {
                // The ReloadAllDetails option, when set, replaces the cached detail list and is
                // invoked again on every read of this property.
                if (options != null && options.ReloadAllDetails != null)
                {
                    return options.ReloadAllDetails(aipq.GetOrder());
                }
                return aipq.GetDetails();
            }
        }


        /// <summary>
        /// 匹配步骤的过滤后的明细
        /// </summary>
        protected virtual List<Model.Models.receipt_detail> ProcessDetails
        {
            // Defaults to every detail. Overrides narrow it to the lines the step handles, and
            // that narrowed set drives AllDetailStatus and CheckProcessDetails.
            get
            {
                return AllDetails;
            }
        }

        public Model.Models.receipt_process OrderProcess
        {
            get
            {
                return aipq.GetOrderProcess();
            }
        }

        /// <summary>
        /// 是否处理所有数据(无则处理本次的匹配步骤数据)
        /// </summary>
        protected bool IsProcessAllData
        {
            get; set;
        }



        /// <summary>
        /// Distinct detail statuses used to derive the header and process status. In a partial run
        /// it merges the statuses of the other lines from aipq with those of the processed lines.
        /// Example: the other lines are [10,20] and the processed lines are at 20 and 30, which
        /// gives [10,20,30].
        /// </summary>
        private List<int> AllDetailStatus
        {
            get
            {
                if (allDetailStatus == null)
                {
                    if (IsProcessAllData)
                    {
                        allDetailStatus = (from n in AllDetails select n.RECEIPT_STATUS_SC).Distinct().ToList();
                    }
                    else
                    {
                        // The processed lines' ids are passed so that aipq returns only the
                        // statuses of the other lines. The current statuses of the processed lines
                        // are added below, skipping duplicates.
                        allDetailStatus = aipq.GetOtherDetailStatus((from n in ProcessDetails select n.LINE_ID).ToArray());
                        //加上本次匹配的单据明细状态
                        foreach(Model.Models.receipt_detail detail in ProcessDetails)
                        {
                            if (!allDetailStatus.Contains(detail.RECEIPT_STATUS_SC))
                            {
                                allDetailStatus.Add(detail.RECEIPT_STATUS_SC);
                            }
                        }
                    }
                }
                return allDetailStatus;
            }
        }

        /// <summary>
        /// 当前入库进程
        /// </summary>
        public receipt_process_list Process
        {
            // Looked up by Step on each access, so the row belongs to this processor's step within
            // the current receipt.
            get
            {
                return this.aipq.GetProcess(Step);
            }
        }

        public List<Model.Models.receipt_process_list> AllProcess
        {
            get
            {
                return this.aipq.GetAllProcess();
            }
        }

        protected CrudRepositoryBase Repo
        {
            get
            {
                return this.repo;
            }
        }

        public ProcessStepManager StepManager
        {
            // Taken from the detail processor, not from this class's own _stepManager.
            get { return detailProcess.StepManager; }
        }

        /// <summary>
        /// SKU lookups use the order's SKU_OWNER_ID, not its OWNER_ID, and return null when no
        /// order is loaded.
        /// </summary>
        protected Model.Models.sku GetSku(string skuId)
        {
            if (Order == null)
            {
                return null;
            }
            return this.ownerData.GetSku(Order.SKU_OWNER_ID, skuId);
        }

        protected Model.Models.sku_rule GetSkuRule(string skuId)
        {
            if (Order == null)
            {
                return null;
            }
            return this.ownerData.GetSkuRule(Order.SKU_OWNER_ID, skuId);
        }

        /// <summary>
        /// Computed once from AllDetails and kept until Reset, so details added later in the same
        /// run are not included.
        /// </summary>
        private List<string> GetAllSkuIds()
        {
            if (this.skuIds == null)
            {
                this.skuIds = (from n in AllDetails select n.SKU_ID).Distinct().ToList();
            }
            return skuIds;
        }

        /// <summary>
        /// Reset comes first so cached statuses and SKU ids from a previous receipt are not reused.
        /// The receipt must be registered in aipq before AllProcess is read, and process rows with
        /// no SEQ_NO are registered with sequence 0.
        /// </summary>
        public void Init(string id)
        {
            Reset();
            this.orderId = id;
            this.aipq.Register(orderId);
            _stepManager.Register(Step, AllProcess.Select(n => new ProcessStatusList { Descr = n.EXECUTE_RPSTEP_DESCR, Status = n.EXECUTE_RPSTEP_SC,SeqNo=(n.SEQ_NO??0) }).ToList());
        }

        /// <summary>
        /// 设置进程明细
        /// </summary>
        /// <param name="lineIds"></param>
        public void SetProcessDetail(List<decimal> lineIds)
        {
            // The related data is handed over before Init so the detail processor reads the same
            // cached receipt as this one.
            this.detailProcess.SetRelatedData(this.aipq);
            // Only the first detail matching the given line ids is used, and it is null when none
            // match.
            this.detailProcess.Init(this.aipq.GetDetails(lineIds).FirstOrDefault());
        }
        /// <summary>
        /// 设置进程明细
        /// </summary>
        /// <param name="receiptDetail"></param>
        public void SetProcessDetail(receipt_detail receiptDetail)
        {
            this.detailProcess.SetRelatedData(this.aipq);
            this.detailProcess.Init(receiptDetail);
        }
        #region Cancel
        /// <summary>
        /// Set by Cancel and not cleared by Reset, so it stays true for later Exceute calls until
        /// ResetIsCancel runs.
        /// </summary>
        private bool IsCancel;
        public void ResetIsCancel()
        {
            IsCancel = false;
        }

        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="id"></param>
        public void Cancel(string id)
        {
            // Exceute's Init resets isForward and then sets it again from IsCancel, so IsForward
            // ends up true in a cancel run either way.
            IsCancel = true;
            IsForward = true;
            Exceute(id);
        }
        #endregion

        public void Exceute(string id)
        {
            Init(id);
            // IsForward mirrors IsCancel from here on: true means a cancel run. UpdateOrder,
            // UpdateOperation and the status checks all branch on it.
            IsForward = this.IsCancel;
            //1.检查进程单存在
            CheckExist();
            //入库单状态可执行判断:不能是关闭或取消
            CheckShippingOrderStatus();
            //检查进程明细(如果没进程明细,则提示没有明细数据需处理
            CheckProcessDetails();
            if (this.IsCancel)
            {
                CancelProcessor();
            }
            else
            {
                //2.执行进程
                this.Processor();
            }
            // With auto-commit on, the step's own changes are committed before the header is
            // recomputed, and the header and operation changes are committed separately
            // afterwards.
            if (IsAutoCommit)
            {
                this.unitofWork.Commit();
            }
            //3.更新单头
            if (isUpdateOrder)
            {
                UpdateOrder();
                UpdateOperation();
            }
            //4.提交数据
            if (IsAutoCommit)
            {
                this.unitofWork.Commit();
            }
            //5.清理进程的数据
            if (!IsProcessAllData)
            {
                this.ClearProcessData();
            }
            CommonMethod.AutoFillModelData(Order, unity, true, false);
            SaveMessage();
        }

        /// <summary>
        /// 更新操作记录
        /// </summary>
        protected void UpdateOperation()
        {
            // Options.Operate, when non-empty, replaces the step description as the logged text.
            // In a cancel run a fixed key is prepended and the template gets a second slot.
            // Example: Description "Receive", no Operate, cancel gives
            // "BaseInfoService_000066,Receive" with the template "{1} {2}".
            string optStr = Description;
            string encodeStr = "{1}";
            if (!string.IsNullOrEmpty(Options.Operate))
            {
                optStr = Options.Operate;
            }

            if (isForward)
            {
                optStr = "BaseInfoService_000066" + "," + optStr;
                encodeStr = "{1} {2}";
            }
            _incommonmethod.ReceiptOperationNew(Order.RECEIPT_ID, string.Empty, this.Description, encodeStr, optStr, unity, unitofWork);
        }

        /// <summary>
        /// 执行取消
        /// </summary>
        protected virtual void CancelProcessor() { }
        /// <summary>
        /// 清理进程的数据
        /// </summary>
        protected virtual void ClearProcessData() { }

        /// <summary>
        /// 重置标志位,复用此类使用
        /// </summary>
        protected virtual void Reset()
        {
            // Only per-receipt values are cleared here. Options, IsCancel, the ignore-status and
            // auto-commit flags, and the operation batch are kept.
            this.orderId = null;
            this.skuIds = null;
            this.isForward = false;
            this.allDetailStatus = null;
            this.aipr = 0;
        }

        #region 更新单头

        /// <summary>
        /// 更新单头:设置单头状态和单头进程,如果有取消状态,则调用这个方法前应清空UpdateProperties
        /// </summary>
        public void UpdateOrder()
        {
            // Info and UDF are updated before the status. A cancel run for any step other than
            // Putaway uses the cancel-aware UpdateOrderStatus2. Forward runs and Putaway
            // cancellations use the overridable UpdateOrderStatus.
            UpdateOrderInfo();
            UpdateOrderUdf();
            if (IsForward && Step != ReceiptStep.Putaway)
            {
                UpdateOrderStatus2();
            }
            else
            {
                UpdateOrderStatus();
            }
        }


        /// <summary>
        /// 更新单头状态
        /// </summary>
        public void UpdateOrderStatus2()
        {
            // When called from UpdateOrder, IsForward is always true, so the cancel branches run.
            // A direct public call with IsForward false takes the forward branches instead.
            if (this.IsForward)
            {
                this.UpdateCancelOrderStatusT2();
            }
            else
            {
                this.UpdateOrderStatusT2();
            }
            if (this.IsForward)
            {
                this.UpdateCancelOrderProcess(this.AllDetailStatus);
            }
            else
            {
                this.UpdateOrderProcess(this.AllDetailStatus);
            }
        }

        /// <summary>
        /// Ignored steps leave the header untouched. The header moves back only when its status has
        /// no later step. It becomes the step's part status if any detail still holds the current
        /// status, and otherwise the previous step's status from AllProcess.
        /// </summary>
        private void UpdateCancelOrderStatusT2()
        {
            if (this._stepManager.IsIgnoneProcess(Step))
            {
                return;
            }
            if (!this._stepManager.HasAfterStep(this.Order.RECEIPT_STATUS_SC))
            {
                //明细状态列表在存在当前状态或取消后的状态
                if (this._stepManager.HasCurrentStatus(AllDetailStatus))
                {
                    this.Order.RECEIPT_STATUS_SC = _stepManager.StepProcessStatus.PartStatus;
                }
                else
                {
                    this.Order.RECEIPT_STATUS_SC = _stepManager.GetPreviousStatus(Step, AllProcess);
                }
            }
        }

        /// <summary>
        /// Changes the header only when it is at this step's part status or earlier. If every
        /// detail shares one status that is past that point, the header gets the full status. A mix
        /// gives the part status, and the method throws if the step has no part status. Example:
        /// [30] gives the full status, [20,30] gives the part status.
        /// </summary>
        private void UpdateOrderStatusT2()
        {
            if (this._stepManager.IsIgnoneProcess(Step))
            {
                return;
            }
            if (_stepManager.HasPartStausOrBeforeStep(Order.RECEIPT_STATUS_SC))
            {
                bool isallStepStep = AllDetailStatus.Count == 1 && !this._stepManager.HasPartStausOrBeforeStep(AllDetailStatus.First());
                ProcessStepManager.ProcessStepStatus processStepStatus = _stepManager.StepProcessStatus;
                if (isallStepStep)
                {
                    Order.RECEIPT_STATUS_SC = processStepStatus.Status;
                }
                else
                {
                    if (!processStepStatus.HasPartStatus)
                    {
                        throw new BusinessException("状态错误,无法设置为部分状态");
                    }
                    Order.RECEIPT_STATUS_SC = processStepStatus.PartStatus;
                }
            }
        }

        /// <summary>
        /// Decides from the header status and AllDetailStatus. The row stays Processing while the
        /// header is still at a later step or some detail still holds this step's status. Otherwise
        /// it goes back to New with both dates cleared. Processing keeps the earliest begin date.
        /// </summary>
        private void UpdateCancelOrderProcess(List<int> detailStatus)
        {
            receipt_process_list receiptProcess = Process;
            if (_stepManager.HasAfterStep(Order.RECEIPT_STATUS_SC) || _stepManager.HasCurrentStatus(AllDetailStatus))
            {
                receiptProcess.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                receiptProcess.PROCESS_STATUS = ProcessStatus.New;
            }
            //进程状态:取消时的statusList都大于当前进程=新建,等于=进行中,小于

            switch (receiptProcess.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    receiptProcess.EXECUTE_E_DATE = null;
                    receiptProcess.EXECUTE_B_DATE = null;
                    break;

                case ProcessStatus.Processing:
                    receiptProcess.EXECUTE_E_DATE = null;
                    receiptProcess.EXECUTE_B_DATE = receiptProcess.EXECUTE_B_DATE == null ? DateTime.Now : receiptProcess.EXECUTE_B_DATE;
                    break;

                default:
                    break;
            }
            CommonMethod.AutoFillModelData(receiptProcess, unity, true, true);
            // The flow string is regenerated after the status change, because its segment text
            // depends on PROCESS_STATUS.
            this.OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        /// <summary>
        /// 更新单头进程状态:可重载
        /// </summary>
        /// <param name="detailStatus"></param>
        public virtual void UpdateOrderProcess(List<int> detailStatus)
        {
            // Any status at part level or before this step gives Processing. Otherwise a forward
            // run marks the row Complete and a cancel run resets it to New. Example: forward with
            // statuses [30], none before the step, gives Complete with the end date stamped now
            // and any earlier begin date kept.
            receipt_process_list receiptProcess = Process;
            if (_stepManager.HasPartStausOrBeforeStep(detailStatus))
            {
                receiptProcess.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                receiptProcess.PROCESS_STATUS = IsForward == false ? ProcessStatus.Complete : ProcessStatus.New;
            }
            //进程状态:取消时的statusList都大于当前进程=新建,等于=进行中,小于

            switch (receiptProcess.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    receiptProcess.EXECUTE_E_DATE = null;
                    receiptProcess.EXECUTE_B_DATE = null;
                    break;

                case ProcessStatus.Processing:
                    receiptProcess.EXECUTE_E_DATE = null;
                    receiptProcess.EXECUTE_B_DATE = receiptProcess.EXECUTE_B_DATE == null ? DateTime.Now : receiptProcess.EXECUTE_B_DATE;
                    break;

                case ProcessStatus.Complete:
                    receiptProcess.EXECUTE_B_DATE = receiptProcess.EXECUTE_B_DATE == null ? DateTime.Now : receiptProcess.EXECUTE_B_DATE;
                    receiptProcess.EXECUTE_E_DATE = DateTime.Now;
                    break;

                default:
                    break;
            }
            CommonMethod.AutoFillModelData(receiptProcess, unity, true, true);
            this.OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        /// <summary>
        /// 设置单头入库进程的流程操作信息
        /// </summary>
        protected virtual string GenerateOperationFlowStatus()
        {
            // A JSON flow is updated through the shared JSON helper. Anything else is treated as a
            // "-->"-joined string.
            if (this.OrderProcess.RECEIPT_OPERATION_FLOW.IsJson())
            {
                return CommonMethod.JsonGenerateOperationFlowStatus(OrderProcess.RECEIPT_OPERATION_FLOW,
                    this.Process.EXECUTE_RPSTEP_SC, this.Process.PROCESS_STATUS);
            }
            return StrGenerateOperationFlowStatus();
        }

        private string StrGenerateOperationFlowStatus()
        {
            // Empty segments are dropped, so the rejoined string loses any doubled "-->"
            // separators even when no segment is replaced.
            List<string> optionLinks = OrderProcess.RECEIPT_OPERATION_FLOW.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            //将当前步骤进程状态修正
            receipt_process_list receiptProcess = Process;
            string statusTemplate = null;
            // Only New, Processing and Complete have a template. Any other process status throws,
            // naming the step.
            if (receiptProcess.PROCESS_STATUS == ProcessStatus.New)
            {
                statusTemplate = FlowStatus.New;
            }
            else if (receiptProcess.PROCESS_STATUS == ProcessStatus.Processing)
            {
                statusTemplate = FlowStatus.Processing;
            }
            else if (receiptProcess.PROCESS_STATUS == ProcessStatus.Complete)
            {
                statusTemplate = FlowStatus.Complete;
            }
            else
            {
                throw new BusinessException(C.R("Processor_000040") + receiptProcess.EXECUTE_RPSTEP_DESCR);
            }
            string sourceflowname = this.Process.EXECUTE_RPSTEP_DESCR;

            string dynamicFlowName = this._stepManager.SysCodeStepName;
            // The configured step name takes priority over the process description for the
            // displayed name.
            string flowname = !string.IsNullOrEmpty(dynamicFlowName) ? dynamicFlowName : sourceflowname;

            // Both the configured step name and the process description are candidates, to match
            // flows saved under either name. The lookup below tries each candidate in turn.
            List<string> sFlowName = new List<string>() { dynamicFlowName };
            // Candidates are tried in order: the configured name first, then the description if it
            // differs. An empty candidate never matches, so a missing configured name falls
            // through to the description.
            if (!sFlowName.Contains(sourceflowname))
            {
                sFlowName.Add(sourceflowname);
            }
            //本处将SysCodeStepName因低版本采用描述为的方式
            string link = null;
            foreach (var sflowname in sFlowName)
            {
                // A segment matches when it contains the name wrapped as ">name<". Only the first
                // matching segment is replaced.
                link = optionLinks.FirstOrDefault(f => !string.IsNullOrEmpty(sflowname) && f.Contains($">{sflowname}<"));
                if (link != null)
                {
                    break;
                }
            }


            if (link != null)
            {
                int index = optionLinks.IndexOf(link);
                string replaceLink = this._stepManager.FlowLink;
                // The step manager's FlowLink is formatted with the receipt id and the status
                // template filled with the displayed name. If no segment matched, the flow is
                // rejoined unchanged.
                optionLinks[index] = string.Format(replaceLink, this.Order.RECEIPT_ID, string.Format(statusTemplate, flowname));
            }
            return string.Join("-->", optionLinks);
        }
        #endregion 更新单头
        #region 公共处理方法

        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            this.aipq = relatedData;
        }

        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            this.ownerData = ownerData;
        }

        public virtual void ResetToUpdateOrder(decimal totalQty, bool isRefreshOrder = false)
        {
            // A refresh happens only when requested. The cache subclass reloads its data, and any
            // other implementation is reset. The quantity is stored either way.
            if (isRefreshOrder && aipq != null)
            {
                if (aipq is Cache.CacheReceiptRelatedData cacheData)
                {
                    cacheData.Reload();
                }
                else
                {
                    // Dropping the cached rows makes the next reads go to the database.
                    aipq.Reset();
                }
            }
            this.aipr = totalQty;
        }

        /// <summary>
        /// 更新单头
        /// </summary>
        /// <param name="totalQty"></param>
        public void UpdateOrder(decimal totalQty)
        {
            // Same sequence as UpdateOrder(), except the info update receives the quantity and the
            // operation is always logged here.
            UpdateOrderInfo(totalQty);
            UpdateOrderUdf();
            if (IsForward && Step != ReceiptStep.Putaway)
            {
                UpdateOrderStatus2();
            }
            else
            {
                UpdateOrderStatus();
            }
            UpdateOperation();
        }

        protected virtual void UpdateOrderInfo(decimal totalQty)
        {
        }

        /// <summary>
        /// 设置入库单单头状态及进程:保证此方法后,Process的状态和时间数据正确性
        /// </summary>
        protected virtual void UpdateOrderStatus()
        {
            // A null status leaves the header status as it is. The process row is updated by the
            // detail processor in either case.
            int? currentStatus = GetShippingOrderStatus();
            if (currentStatus != null)
            {
                Order.RECEIPT_STATUS_SC = currentStatus.Value;
            }
            UpdateOrderProcess();
        }

        /// <summary>
        /// 获取入库单单头的进程状态
        /// </summary>
        /// <returns></returns>
        protected virtual int? GetShippingOrderStatus()
        {
            return detailProcess.GetOrderStatus(this.AllDetailStatus);
        }

        /// <summary>
        /// 更新入库单单头的进程
        /// </summary>
        protected virtual void UpdateOrderProcess()
        {
            detailProcess.UpdateOrderProcess(this.AllDetailStatus);
        }
        #endregion 公共处理方法

        #region 验证方法

        protected void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        protected void CheckIsSync()
        {
            if (Order.IS_EDI_SYNC_FLG == "Y")
            {
                // A receipt flagged "Y" as synced upstream cannot go through this path.
                throw new BusinessException(C.R("数据已同步上游系统，禁止取消收货"));
            }
        }
        /// <summary>
        /// 是否判定最后一个流程的部分状态.(因部分功能比如上架重写了部分退出功能,最后一个流程不能做部分判定)
        /// </summary>
        protected virtual bool IsLastFlowCanPart
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// 是否自动提交
        /// </summary>
        protected bool IsAutoCommit
        {
            get { return isAutoCommit; }
        }

        /// <summary>
        /// 检查入库单状态:如果取消操作,则默认认为有下步的状态,则进行判断
        /// </summary>
        protected virtual void CheckShippingOrderStatus()
        {
            //检查状态:关闭和取消
            if (Order.RECEIPT_STATUS_SC == CommonStatus.Closed || Order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException(C.R("CheckShippingOrderStatus_Check"));
            }

            if (!IsProcessIgnoreStatus)
            {
                try
                {
                    if (!this.IsForward)
                    {
                        inboundfunction.CheckReceiptStatus(unity, this.Order.RECEIPT_ID, this.Step, this.IsForward, this.AllProcess);
                    }
                }
                catch (Exception ex)
                {
                    throw new BusinessException(ex.Message);
                }
            }
        }
        /// <summary>
        /// 检查进程明细
        /// </summary>
        private void CheckProcessDetails()
        {
            // The flag is never set in this class and defaults to false, so the check runs only
            // for subclasses that turn it on.
            if (!isCheckProcessDetails)
            {
                return;
            }
            if (ProcessDetails == null || ProcessDetails.Count == 0)
            {
                throw new BusinessException(C.R("Processor_000042"));
            }
        }

        protected List<receipt_detail> GetDetails(ICollection<decimal> lineIds, string receiptId)
        {
            // Cached details are preferred. Without aipq, the repository is queried by receipt id
            // and line ids.
            if (aipq != null)
            {
                return aipq.GetDetails(lineIds);
            }
            return repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID));
        }

        #endregion 验证方法

        /// <summary>
        /// Readies the processor for a run inside the caller's unit of work: the options (default
        /// InitOption) are set to track details and auto-commit is turned off.
        /// </summary>
        public virtual void Prepare(ReceiptOptions options)
        {
            // The options object passed in is itself mutated to track details. This must happen
            // before SetIsAutoCommit(false), which throws when TrackDetail is off.
            options = options ?? InitOption();
            options.TrackDetail = true;
            SetOptions(options);
            SetIsAutoCommit(false);
        }

        /// <summary>
        /// Prepare plus the work context's receipt data, which the caller registers the receipt in.
        /// </summary>
        public void InitProcess(ReceiptOptions options = null)
        {
            Prepare(options);
            // After Prepare, aipq is replaced with the cache resolved from the work context, in
            // which the caller must register the receipt.
            SetRelatedData(unity.Resolve<Cache.CacheReceiptRelatedData>());
        }

        public void SetIsUpdateOrder(bool isUpdateOrder)
        {
            this.isUpdateOrder = isUpdateOrder;
        }
        public void SetIsAutoCommit(bool isAutoCommit)
        {
            this.isAutoCommit = isAutoCommit;
            // isAutoCommit is already stored when this throws. When no options are set, the
            // Options getter creates defaults with TrackDetail on, so the check passes.
            if (!isAutoCommit && !Options.TrackDetail)
            {
                throw new ArgumentException("不自动提交时,必须设置TrackDetail");
            }
            // Subclasses whose ResolveDetailProcess returns null only store the flag.
            if (detailProcess != null)
            {
                this.detailProcess.SetIsAutoCommit(isAutoCommit);
                if (!isAutoCommit)
                {
                    //不自动提交,需要重写UnitOfWork
                    this.detailProcess.EnableUnitOfWorkWrap();
                }
            }
        }
        public void SetIsProcessIgnoreStatus(bool isProcessIgnoreStatus)
        {
            this.isProcessIgnoreStatus = isProcessIgnoreStatus;
        }

        #region 公共方法
        protected void Operation()
        {
            incommonmethod.ReceiptOperationNew(Order.RECEIPT_ID, string.Empty, this.Description, string.Empty, "InboundInfoService_000333", unity, unitofWork);
        }

        public void BatchOperations()
        {
            // Starts an empty buffer of operation rows. Operations later adds any buffered rows to
            // the data context and empties the buffer, leaving the commit to the unit of work.
            this.operations = new List<Model.Models.shipping_operation>();
        }

        public void Operations()
        {
            if (operations != null && operations.Count > 0)
            {
                this.unitofWork.DataContext.shipping_operation.AddRange(this.operations);
                this.operations.Clear();
            }
        }
        
        #endregion 公共方法

        public void SetSysSetting(Cache.CacheSysSetting sysSetting)
        {
            this.sysSetting = sysSetting;
        }
        public void SetOptions(ReceiptOptions options)
        {
            this.options = options;
        }

        protected ReceiptOptions Options
        {
            get
            {
                if (options == null)
                {
                    // The default options track details so that turning auto-commit off is
                    // allowed.
                    options = new ReceiptOptions { TrackDetail = true };
                }
                return this.options;
            }
        }

        protected Cache.CacheSysSetting SysSetting
        {
            get { return this.sysSetting; }
        }

        public ReceiptOptions InitOption()
        {
            return new ReceiptOptions { SyncUpdateOrder = false, TrackDetail = true };
        }

        private MessageTool messageTool;

        protected MessageTool MessageTool
        {
            // Resolved on first use unless a tool was assigned beforehand.
            get { return messageTool ?? (messageTool = unity.Resolve<MessageTool>()); }
            set { messageTool = value; }
        }

        protected ReceiptRelatedData relatedData { get => aipq; set => aipq = value; }

        protected void RefreshNewRelatedData()
        {
            // Builds a new cache on the repository and wrapped unit of work, separate from the
            // instance the constructor resolved. The receipt must be registered in it again before
            // use.
            this.aipq = new Cache.CacheReceiptRelatedData(repo, unitofWorkWrap);
        }

        protected decimal totalQty { get => aipr; set => aipr = value; }

        protected WHConfigQueryDTO Wh => wh;

        /// <summary>
        /// Called last in Exceute, after the commits and cleanup. The base version does nothing.
        /// </summary>
        protected virtual void SaveMessage()
        {
            //因为入库流程较多,在处理方法显示的地方添加添加消息盒子显示,就不添加此方法
        }
    }
}
