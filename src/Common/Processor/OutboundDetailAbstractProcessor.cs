/*
 * Runs one workflow step of an outbound order for a single order line, either forward through
 * Exceute or backward through Cancel. Subclasses supply the step number and the Process,
 * CancelProcess and status hooks, and this base runs them in a fixed order: step work, then the
 * line update, then the order update, committing after each stage. Order-level data such as the
 * header, the process rows and the other lines' statuses comes from a ShippingOrderRelatedData
 * cache. ProcessStepManager maps a step and a process status to line and order status codes. Init
 * must run first, because it loads the line, the owner settings and the step list that the status
 * logic reads.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Api;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor

{
    /// <summary>
    /// 出库单明细执行步骤模块
    /// </summary>
    public abstract partial class OutboundDetailAbstractProcessor : IOutboundDetailProcessor, IOutboundDetail, IDetailProcessor, IHasRelatedData, IHasOwnerData, IHasSysSetting
    {
        //出库单公共服务
        protected IWmsWorkContext _unity;
        protected OutboundFunction _outboundfunction;
        protected OutboundCommonMethod _outcommonmethod;
        //数据仓库
        protected Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        //添加UOW不提交UOW管理的变更数据，避免因为这类的异常导致事务回滚
        protected UnitOfWorkWrap<Model.Models.scmwmsContext> _unitOfWorkWrap;
        //现行版本数据仓库
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        //流水号生成服务
        protected NextNumGenProvide _nextNumGenProvide;
        //库存流水
        protected InvTransRecord _invTransRecord;
        //步骤名称
        public abstract int Step { get; }
        public abstract string Description { get; }

        //步骤处理
        protected abstract void Process();
        //步骤取消
        protected abstract void CancelProcess();
        //更新明细信息
        protected abstract void UpdateDetailInfo();
        //更新订单信息
        protected abstract void UpdateOrderInfo();
        //获得当前步骤执行状态
        protected abstract int GetProcessStatus();
        //获得取消执行步骤状态
        protected abstract int GetPreviousProcessStatus();

        //登录信息
        private DTO_LOGIN_USER_INFO _loginUser;
        /// <summary>
        /// Fetched on first read and then kept for the life of this instance.
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    _loginUser = Utility.GetLoginUser();
                }
                return _loginUser;
            }
        }

        //明细
        private shipping_order_detail _detail;
        /// <summary>
        /// 忽略状态
        /// </summary>
        public int[] IgnoreStatusCondition
        {
            get
            {
                // Holds the statuses passed to IgnoreStatus(params int[]). It stays null when only
                // the parameterless IgnoreStatus was called.
                return _ignoreStatus;
            }
        }
        /// <summary>
        /// 订单抬头
        /// </summary>
        public shipping_order Order
        {
            get { return RelatedData.GetOrder(); }
            // Assigning an order only registers its id with the related-data cache through
            // Init(string). Detail stays unset, so any line-based call still needs Init(detail).
            set { Init(value?.SHIPPING_ORDER_ID); }
        }
        /// <summary>
        /// 订单明细
        /// </summary>
        public shipping_order_detail Detail
        {
            get { return _detail; }
        }

        /// <summary>
        /// 出库单执行步骤信息
        /// </summary>
        protected shipping_process OrderProcess
        {
            get { return RelatedData.GetOrderProcess(); }
        }

        /// <summary>
        /// 当前订单执行步骤
        /// </summary>
        private shipping_process_list _currentOrderProcess = null;
        protected shipping_process_list CurrentOrderProcess
        {
            get
            {
                if (_currentOrderProcess == null)
                {
                    // Cached per instance. Reset clears it, so the next Init reads the process row
                    // for Step again.
                    _currentOrderProcess = RelatedData.GetProcess(Step);
                }
                return _currentOrderProcess;
            }
        }

        /// <summary>
        /// 订单全部执行步骤
        /// </summary>
        protected List<shipping_process_list> AllOrderProcess
        {
            get { return RelatedData.GetAllProcess(); }
        }

        public shipping_transport Transport
        {
            get { return RelatedData.GetTransport(); }
        }

        public shipping_trade_partner Partner
        {
            get { return RelatedData.GetParter(); }
        }

        public shipping_udf Udf
        {
            get { return RelatedData.GetUdf(); }
        }

        private ShippingOrderOptions _options;
        protected ShippingOrderOptions Options
        {
            get
            {
                if (_options == null)
                {
                    // Created on first read. Reading Options, for example through Operation or
                    // SetNotSyncOrder, leaves _options non-null, and Exceute and Cancel still
                    // treat a null SyncUpdateOrder as "update the order".
                    _options = new ShippingOrderOptions();
                }
                return _options;
            }
        }

        protected IWmsWorkContext Unity
        {
            get { return _unity; }
        }

        public string WhGID
        {
            get { return _wh.WH_GID; }
        }

        protected SerialOptions _serialOptions;
        protected List<string> _serialNos;

        #region step manager
        private ProcessStepManager _stepManager;
        public ProcessStepManager StepManager
        {
            get
            {
                return _stepManager;
            }
        }
        #endregion

        private WHConfigQueryDTO _wh = null;
        public void Init(string shippingOrderId)
        {
            // Registers only the order id, with null as the second argument. No line is loaded
            // here.
            RelatedData.Register(shippingOrderId, null);
        }

        public void Init(string shippingOrderId, decimal lineId)
        {
            // Loads the line through the repository by order id and line id. If no row is found,
            // Detail is left null, and Cancel's CheckExist then rejects it.
            Init(_repo.GetByID<shipping_order_detail>(shippingOrderId, lineId));
        }

        public virtual void Init(shipping_order_detail detail)
        {
            // Reset runs first, so cached process rows and line statuses from an earlier line are
            // dropped before the new line is used.
            Reset();

            _detail = detail;
            // With no line, neither the owner settings nor the step list are registered.
            if (_detail == null) return;

            // Registers system settings for this line's owner, using the ids from GenerateSysIds.
            // The default set is empty.
            SysSetting.Register(Detail.OWNER_ID, GenerateSysIds());

            // Gives the step manager the current Step and every process row of the order, with a
            // missing sequence number read as 0. Later lookups of previous, next and partial
            // statuses rely on this list.
            _stepManager.Register(Step, AllOrderProcess.Select(n => new ProcessStatusList()
            {
                Descr = n.EXECUTE_OPSTEP_DESCR,
                Status = n.EXECUTE_OPSTEP_SC,
                SeqNo = n.SEQ_NO.GetValueOrDefault()
            }).ToList());
        }


        //是否执行
        private bool _isForward = false;
        protected bool IsForward
        {
            get { return _isForward; }
        }

        protected CacheSysSetting _sysSetting;

        protected CacheSysSetting SysSetting => _sysSetting;
        private CacheOwnerInfo _cacheOwnerInfo;
        protected CacheOwnerInfo CacheOwnerInfo
        {
            get { return _cacheOwnerInfo; }
        }
        //非明细数据
        private ShippingOrderRelatedData _relatedData;

        /// <summary>
        /// The order data set with SetRelatedData, else the cached order data of the context.
        /// </summary>
        protected ShippingOrderRelatedData RelatedData => _relatedData ?? (_relatedData = _unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>());

        //是否提交
        private bool isCommit = true;

        //是否需要序列化处理
        protected ShippingSerialService _shippingSerialService;

        protected IOutboundSql _executeSql;

        /// <summary>
        /// Leaves every field at its default. All the collaborators are set only by the constructor
        /// that takes a work context.
        /// </summary>
        protected OutboundDetailAbstractProcessor()
        {
        }

        /// <summary>
        /// Resolves each collaborator from the work context once. The step manager is created for
        /// ProcessStepManager.OT, and the SQL helper is chosen by this context's database type.
        /// </summary>
        protected OutboundDetailAbstractProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            _outboundfunction = unity.Resolve<OutboundFunction>();
            _outcommonmethod = unity.Resolve<OutboundCommonMethod>();
            _unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            _repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _nextNumGenProvide = unity.Resolve<NextNumGenProvide>();
            _invTransRecord = unity.Resolve<InvTransRecord>();
            _stepManager = new ProcessStepManager(ProcessStepManager.OT, unity);
            _wh = unity.GetWh();
            _sysSetting = unity.Resolve<CacheSysSetting>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _shippingSerialService = new ShippingSerialService(unity);
            _executeSql = unity.Resolve<IOutboundSql>(CommonMethod.GetDatabaseType(unity));
        }

        public void Exceute()
        {
            _isForward = true;

            // Each stage commits before the next one starts: the step work, then the line, then
            // the order. When auto-commit is disabled, each Commit only restores change tracking.
            Process();
            Commit();
            UpdateDetail();
            Commit();

            // The order update, the operation log and the final hook run unless SyncUpdateOrder is
            // explicitly false, as SetNotSyncOrder sets it. Otherwise only the line is updated.
            if (_options == null || !_options.SyncUpdateOrder.HasValue || _options.SyncUpdateOrder.Value)
            {
                UpdateOrder();
                Commit();
                Operation();
                DoSomethingAftherReceipt();
            }
        }

        /**
         * 封装对象进行状态变更填充
         *
         */

        protected void AutoFillModelData<T>(T invAdjstatus)
        {
            // Delegates to a new BaseService instance, which fills the model fields of the given
            // entity.
            new Quantum.FrameWorkCore.BaseClass.Service.BaseService().AutoFillModelData(invAdjstatus);
        }

        /// <summary>
        /// Hook that runs last in both directions, only when the order is updated. It does nothing
        /// by default.
        /// </summary>
        public virtual void DoSomethingAftherReceipt()
        {

        }

        public void Cancel()
        {
            _isForward = false;

            // Cancel first requires a loaded line. It then checks the order status with isForward
            // false, before any data changes.
            CheckExist();
            CheckShippingOrderStatus();

            // Serial rollback runs unless the options set IsIgnoreSerial.
            if (_options == null || !_options.IsIgnoreSerial)
            {
                CancelSerialProcess();
            }

            CancelProcess();
            Commit();
            UpdateDetail();
            Commit();

            if (_options == null || (!_options.SyncUpdateOrder.HasValue || _options.SyncUpdateOrder.Value))
            {
                UpdateOrder();
                Commit();
                Operation();
                DoSomethingAftherReceipt();
            }
        }

        //重置，首次，对于实现思路有些优化，特殊情况下需要重置 
        protected virtual void Reset()
        {
            _currentOrderProcess = null;
            allDetailStatus = null;
            // Captures the current AutoDetectChangesEnabled value, which Commit restores. If
            // DisableDetect is called before Init, this captures false; called after Init, Commit
            // restores the original value.
            autoDetect = _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
        }

        //生成系统配置参数
        protected virtual string[] GenerateSysIds()
        {
            return new string[] { };
        }

        //检查出库单
        protected void CheckExist()
        {
            if (_detail == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }

        //检查出库单是否可操作
        protected virtual void CheckShippingOrderStatus(bool isForward = false)
        {
            // Cancelled or Closed orders are rejected in every mode.
            if (Order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || Order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException($"{Order.SHIPPING_ORDER_ID}," + C.R("订单为[取消]或[关闭]状态,不能分配"));
            }

            if (!IsProcessIgnoreStatus)
            {
                try
                {
                    // Without IgnoreStatus, the check is delegated to OutboundFunction with the
                    // step, the direction and the process list. Any exception it throws is
                    // rethrown as a BusinessException that keeps only the message.
                    _outboundfunction.CheckShippingOrderStatus(_unity, Order.SHIPPING_ORDER_ID, Step,
                        isForward, false, AllOrderProcess);
                }
                catch (Exception ex)
                {
                    throw new BusinessException(ex.Message);
                }
            }
            else if (IgnoreStatusCondition != null && IgnoreStatusCondition.Length > 0 && IgnoreStatusCondition.Contains(Order.ORDER_STATUS_SC))
            {
                //获得当前订单状态
                var sc = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS);

                // In ignore mode, only the statuses listed through IgnoreStatus(params) block the
                // step. The display name for the message is looked up from the shipping-order
                // status codes.
                throw new BusinessException(string.Format("{0}," + C.R("订单为[{1}]状态,不能分配"), Order.SHIPPING_ORDER_ID, sc.GetDetailName(Order.ORDER_STATUS_SC.ToString())));
            }
        }

        public void Operation()
        {
            // Options.Operate, when non-empty, replaces Description as the logged operation text.
            // Description itself is still passed as the third argument.
            var operate = Description;
            if (!string.IsNullOrEmpty(Options.Operate))
            {
                operate = Options.Operate;
            }

            // Forward runs use the template "{1}". Cancels use "{1}{2}" and prefix the text with
            // "BaseInfoService_000066,".
            _outcommonmethod.ShippingOrderOperationNew(Order.SHIPPING_ORDER_ID, string.Empty, Description,
                IsForward ? "{1}" : "{1}{2}",
                (IsForward ? "" : "BaseInfoService_000066,") + operate,
                _unity, _unitofWork, null, null, "SHIPPING_ORDER", _unitOfWorkWrap);
        }

        public void SetOptions(ShippingOrderOptions options)
        {
            // Replaces the options outright. Passing null brings back the default of updating the
            // order.
            _options = options;
        }

        public virtual void SetSerialInfos(List<string> serialNos, SerialOptions serialOptions = null)
        {
            // Only stores the serial numbers and options for subclasses. Nothing is processed
            // here.
            _serialNos = serialNos;
            _serialOptions = serialOptions;
        }

        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            // Replaces the owner cache resolved in the constructor, so several processors can
            // share one instance.
            _cacheOwnerInfo = ownerData;
        }

        public void SetRelatedData(ShippingOrderRelatedData relatedData)
        {
            // Once set, RelatedData uses this instance instead of resolving the context's cached
            // one.
            _relatedData = relatedData;
        }

        //取消序列号处理
        protected virtual void CancelSerialProcess()
        {

        }

        private void UpdateDetail()
        {
            // The info hook runs before the status is set. The empty SetRowTS and the
            // UpdateQtyWithSql hook, which does nothing by default, follow.
            UpdateDetailInfo();
            UpdateDetailStatus();
            SetRowTS();

            UpdateQtyWithSql();
        }

        //使用自定义sql执行，以保证并发
        protected virtual void UpdateQtyWithSql()
        {

        }

        private void SetRowTS()
        {
        }

        //更新分配明细状态
        protected virtual void UpdateDetailStatus()
        {
            //当前步骤
            var currentStatus = GetProcessStatus();
            // A cancel that does not leave the step Processing sets the line back to the previous
            // step's status, built from GetPreviousProcessStatus. Otherwise, whether forward or a
            // partial cancel, the line takes this step's status for GetProcessStatus.
            if (!IsForward && currentStatus != ProcessStatus.Processing)
            {
                Detail.ORDER_STATUS_SC = _stepManager.GetPreviousStatus(Step, GetPreviousProcessStatus());
            }
            else
            {
                //明明细状态设置为当前步骤状态
                Detail.ORDER_STATUS_SC = _stepManager.GetStepStatus(Step, GetProcessStatus());
            }
        }

        /// <summary>
        /// 更新订单状态
        /// </summary>
        public void UpdateOrder(bool isForward)
        {
            // Sets the direction before updating, for callers that run the order update apart from
            // Exceute or Cancel.
            _isForward = isForward;
            UpdateOrder();
        }
        public void UpdateOrder()
        {
            UpdateOrderInfo();
            UpdateOrderStatus();

            UpdateOrderProcess();
            // Runs after the status and flow changes, so the filled fields land on the process row
            // that was just modified.
            CurrentOrderProcess.AutoFillModelData(_unity, true, true);
        }


        public virtual void UpdateOrderProcess()
        {
            // Uses the statuses of all lines, including this line's new status.
            UpdateOrderProcess(AllDetailStatus);
        }

        private void UpdateOrderProcess(List<int> detailStatus)
        {
            var currentProcess = CurrentOrderProcess;

            //部分执行或未执行
            var isPart = _stepManager.HasPartStausOrBeforeStep(detailStatus);
            // On cancel, the "partial or earlier" result is narrowed. The step stays Processing
            // only if some line still has this step's status, its partial status, or a later
            // step's status. For example, if cancelling the last line puts every line back before
            // this step, the step becomes New.
            if (isPart && !IsForward)
            {
                var status = _stepManager.StepProcessStatus;

                //步骤有当前状态或部分状态或后续状态，则为执行中
                isPart = detailStatus.Contains(status.Status)
                    || (status.HasPartStatus && detailStatus.Contains(status.PartStatus))
                    || _stepManager.HasNextStep(detailStatus);
            }

            //判断明细是否存在后续步骤，若存在则步骤状态为“执行中”
            if (isPart)
            {
                currentProcess.PROCESS_STATUS = ProcessStatus.Processing;

            }
            else
            {
                // A step with no partial lines is Complete when going forward and New when
                // cancelled.
                currentProcess.PROCESS_STATUS = _isForward ? ProcessStatus.Complete : ProcessStatus.New;
            }


            // New clears both dates. Processing clears the end date and sets the begin date only
            // if it was empty. Complete sets the begin date if empty and stamps the end date with
            // the current time.
            switch (currentProcess.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    currentProcess.EXECUTE_E_DATE = null;
                    currentProcess.EXECUTE_B_DATE = null;
                    break;
                case ProcessStatus.Processing:
                    currentProcess.EXECUTE_E_DATE = null;
                    currentProcess.EXECUTE_B_DATE = currentProcess.EXECUTE_B_DATE == null ? DateTime.Now : currentProcess.EXECUTE_B_DATE;
                    break;
                case ProcessStatus.Complete:
                    currentProcess.EXECUTE_B_DATE = currentProcess.EXECUTE_B_DATE == null ? DateTime.Now : currentProcess.EXECUTE_B_DATE;
                    currentProcess.EXECUTE_E_DATE = DateTime.Now;
                    break;
                default:
                    break;
            }

            {
                // A JSON flow is updated by step code and process status. Any other value is
                // treated as "-->"-separated text and rebuilt by GenerateOperationFlowStatus.
                if (OrderProcess.ORDER_OPERATION_FLOW.IsJson())
                {
                    OrderProcess.ORDER_OPERATION_FLOW = OrderProcess.ORDER_OPERATION_FLOW.JsonGenerateOperationFlowStatus(currentProcess.EXECUTE_OPSTEP_SC, currentProcess.PROCESS_STATUS);
                }
                else
                {
                    OrderProcess.ORDER_OPERATION_FLOW = GenerateOperationFlowStatus();
                }
            }
        }

        private string GenerateOperationFlowStatus()
        {
            // RemoveEmptyEntries drops empty segments, so the joined result never holds two "-->"
            // in a row.
            var flowArr = OrderProcess.ORDER_OPERATION_FLOW.Split(new[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var step = CurrentOrderProcess;

            string currentFlagTemplate = null;
            // Picks the display template for the step's process status. Any status other than New,
            // Processing or Complete throws.
            if (step.PROCESS_STATUS == ProcessStatus.New)
            {
                currentFlagTemplate = FlowStatus.New;
            }
            else if (step.PROCESS_STATUS == ProcessStatus.Processing)
            {
                currentFlagTemplate = FlowStatus.Processing;
            }
            else if (step.PROCESS_STATUS == ProcessStatus.Complete)
            {
                currentFlagTemplate = FlowStatus.Complete;
            }
            else
            {
                throw new BusinessException("状态图状态不正确" + step.EXECUTE_OPSTEP_DESCR);
            }

            string sourceflowname = step.EXECUTE_OPSTEP_DESCR;

            var sysStepName = _stepManager.SysCodeStepName;
            // The displayed name prefers the step name from the system code table and falls back
            // to the process row's description.
            var currentFlowName = !string.IsNullOrEmpty(sysStepName) ? sysStepName : sourceflowname;

            // Candidates are tried in order: the system name first, which the loop skips when it
            // is null or empty, then the description when it differs.
            var sourceflows = new List<string>() { sysStepName };
            if (!sourceflows.Contains(sourceflowname))
            {
                sourceflows.Add(sourceflowname);
            }

            string flag = null;
            foreach (var s in sourceflows)
            {
                // The match is on each non-empty candidate name wrapped in '>' and '<'; for
                // example, for "Pick" it finds the node holding ">Pick<".
                flag = string.IsNullOrEmpty(s) ? null : flowArr.FirstOrDefault(f => f.Contains($">{s}<"));
                if (flag != null)
                {
                    break;
                }
            }

            // The matched node is replaced by FlowLink, formatted with Detail.RECEIPT_ID as {0}
            // and the status template, filled with the display name, as {1}. When no node matches,
            // the flow is returned re-joined without changes.
            if (flag != null)
            {
                var index = flowArr.IndexOf(flag);
                var linkTemplate = _stepManager.FlowLink;
                flowArr[index] = string.Format(linkTemplate,
                    Detail.RECEIPT_ID,
                    string.Format(currentFlagTemplate, currentFlowName));
            }

            return string.Join("-->", flowArr);
        }

        //订单是否为取消执行步骤，是 如果有完成步骤则订单状态为下一个步骤的部分状态；否 订单状态在本步骤之后，则订单状态为本步骤的前一个步骤
        private List<int> allDetailStatus = null;
        private List<int> AllDetailStatus
        {
            get
            {
                if (allDetailStatus == null)
                {
                    // Statuses of the other lines come from the related data, and this line's
                    // status is added if it is not already there. For example, others [20, 30]
                    // with this line at 30 give [20, 30]. The list is cached until Reset, and the
                    // base class first reads it only after UpdateDetailStatus has set the line's
                    // new status.
                    allDetailStatus = RelatedData.GetOtherDetailStatus(Detail.LINE_ID);
                    if (!allDetailStatus.Contains(Detail.ORDER_STATUS_SC))
                    {
                        allDetailStatus.Add(Detail.ORDER_STATUS_SC);
                    }
                }
                return allDetailStatus;
            }
        }

        //更新出库单状态
        public virtual void UpdateOrderStatus()
        {
            // On cancel, the order status changes only when it shows no later step. Otherwise it
            // is left as it is.
            if (!IsForward)
            {
                //当前没有后续步骤
                if (!_stepManager.HasNextStep(Order.ORDER_STATUS_SC))
                {
                    //当前明细是否都在执行当前步骤
                    var isAllStep = AllDetailStatus.Count == 1 && !_stepManager.HasPartStausOrBeforeStep(AllDetailStatus.First());
                    ProcessStepManager.ProcessStepStatus status = _stepManager.StepProcessStatus;
                    // isAllStep means the lines share exactly one status, and the step manager
                    // does not class it as partial or earlier. In that case the order takes this
                    // step's full status.
                    if (isAllStep)
                    {
                        Order.ORDER_STATUS_SC = status.Status;
                        return;
                    }

                    // Otherwise any partial line status sets the partial status; with no
                    // partial status, the order falls back to the previous step's status.
                    if (_stepManager.HasPartStatusStep(AllDetailStatus))
                    {
                        Order.ORDER_STATUS_SC = status.PartStatus;
                    }
                    else
                    {
                        //订单状态在其前面的一个步骤
                        Order.ORDER_STATUS_SC = _stepManager.GetPreviousStatus(Step, GetPreviousProcess());
                    }

                    return;
                }
            }
            else
            {
                //过滤明细中状态是处理中状态的集合
                if (_stepManager.HasPartStausOrBeforeStep(Order.ORDER_STATUS_SC))
                {
                    //当前状态设置后，所有明细是否都在执行当前步骤
                    var isAllStep = AllDetailStatus.Count == 1 && !_stepManager.HasPartStausOrBeforeStep(AllDetailStatus.First());
                    ProcessStepManager.ProcessStepStatus status = _stepManager.StepProcessStatus;
                    if (isAllStep)
                    {
                        Order.ORDER_STATUS_SC = status.Status;
                        return;
                    }

                    // When the lines differ, the step must define a partial status, or the update
                    // is rejected.
                    if (!status.HasPartStatus)
                    {
                        throw new BusinessException("状态错误,无法设置为部分状态");
                    }

                    Order.ORDER_STATUS_SC = status.PartStatus;
                }
            }
        }

        /// <summary>
        /// Computes the same order status from the given line statuses without changing anything.
        /// It returns null when the order is not partial or earlier, and on cancel it returns the
        /// previous step's status instead of the partial one.
        /// </summary>
        public int? GetOrderStatus(List<int> detailStatus)
        {
            if (_stepManager.HasPartStausOrBeforeStep(Order.ORDER_STATUS_SC))
            {
                //当前状态设置后，所有明细是否都在执行当前步骤
                var isAllStep = detailStatus.Count == 1 && !_stepManager.HasPartStausOrBeforeStep(detailStatus.First());

                ProcessStepManager.ProcessStepStatus status = _stepManager.StepProcessStatus;
                if (isAllStep)
                {
                    return status.Status;
                }

                if (!IsForward)
                {
                    return _stepManager.GetPreviousStatus(Step, GetPreviousProcess());
                }
                else
                {
                    if (!status.HasPartStatus)
                    {
                        throw new BusinessException("状态错误,无法设置为部分状态");
                    }

                    return status.PartStatus;
                }
            }

            return null;
        }

        private int GetPreviousProcess()
        {
            var index = AllOrderProcess.FindIndex(n => n.EXECUTE_OPSTEP_SC == Step);
            // A step that is not found (-1) or is first (0) has no predecessor. For example, with
            // process rows [A, B, C] and Step B, index 1 returns A's PROCESS_STATUS.
            if (index <= 0)
            {
                throw new ArgumentException(C.R($"流程{Step}已经是第一个执行步骤"));
            }

            return AllOrderProcess[index - 1].PROCESS_STATUS;
        }

        /// <summary>
        /// Extra payload for SendAsyncMessage. It is null unless a subclass overrides it.
        /// </summary>
        protected virtual object ProcessData => null;

        /// <summary>
        /// 领用单明细
        /// </summary> 
        public List<shipping_stockup_detail> StockupDetails => null;

        /// <summary>
        /// 是否OMS创建的订单
        /// </summary>
        /// <returns></returns>
        public bool IsCreateByOms()
        {
            // Both must hold: the origin code equals "FromOms" and an OUTBOUND_ID is present.
            return Order.ORDER_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(Order.OUTBOUND_ID);
        }

        public void SetNotSyncOrder()
        {
            // Goes through Options, so it creates the options object if none was set.
            Options.SyncUpdateOrder = false;
        }

        private void SendMessage()
        {
            // Builds a task context for the order and sends inside a ScopedTask. Both the context
            // setup and the ProcessData read happen inside the task, not in the calling thread.
            var task = new TaskContextWithWh(_unity);
            task.SetShippingOrderId(Order);

            new ScopedTask(() =>
            {
                task.SetTaskContext();
                SendAsyncMessage(task.ShippingOrder, ProcessData);
            }).Start();
        }

        protected virtual void SendAsyncMessage(shipping_order order, object data)
        {
            // By default only the OMS status message is sent, and data is ignored.
            SendOMSStatusMessage(order);
        }

        /// <summary>The OMS status message of order (see OutboundProcessor.SendOMSStatusMessage).</summary>
        protected void SendOMSStatusMessage(shipping_order order)
        {
            // The current work context: in SendMessage's ScopedTask it is the task's own scope, not the request's.
            OutboundProcessor.SendOMSStatusMessage(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>(), order, _isForward);
        }

        private void Commit(bool forceCommit = false)
        {
            if (isCommit || forceCommit)
            {
                // Changes held by the wrapper are handed to the unit of work first, so the single
                // Commit saves both.
                _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                _unitofWork.Commit();
            }

            //状态监控重置
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = autoDetect;
        }

        public void SetSysSetting(CacheSysSetting sysSetting)
        {
            _sysSetting = sysSetting;
        }


        private bool _isProcessIgnoreStatus = false;
        private int[] _ignoreStatus;
        protected bool IsProcessIgnoreStatus
        {
            get { return _isProcessIgnoreStatus; }
        }

        public OutboundDetailAbstractProcessor IgnoreStatus()
        {
            // Returns this instance, so the call can be chained.
            _isProcessIgnoreStatus = true;
            return this;
        }

        public OutboundDetailAbstractProcessor IgnoreStatus(params int[] status)
        {
            _ignoreStatus = status;
            // Stores the blocking statuses, then turns on ignore mode.
            return IgnoreStatus();
        }

        /// <summary>
        /// 禁用唯动检测
        /// </summary>
        private bool autoDetect = false;
        public IOutboundDetailProcessor DisableDetect()
        {
            //状态监控重置
            autoDetect = _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            return this;
        }

        /// <summary>
        /// 禁用自动提交
        /// </summary>
        /// <returns></returns>
        public IOutboundDetailProcessor DisabledAutoCommit()
        {
            // With this off, Commit never saves in Exceute or Cancel, and the pending changes are
            // left to the caller. The serial service is switched to the same mode.
            isCommit = false;

            _shippingSerialService.DisabledAutoCommit();

            return this;
        }
    }
}
