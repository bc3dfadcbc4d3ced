/*
 * Runs one step of an inventory-transfer order's status flow, either executing it or undoing it.
 * Exceute and Cancel both go through DoProcess, which loads the order through the shared
 * related-data cache and runs a subclass hook that sets the direction flag. It then checks the
 * order, its per-step status rows and its detail lines, and runs the subclass's Processor or
 * CancelProcessor. Last it recomputes the order status, stamps the step's status row, queues an
 * operation record, sends the event log and commits. Per-run state lives in instance fields that
 * Reset clears on each Init, and SetRelatedData must be called before Order, Process or
 * AllProcesses are read.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Common;
using SCM.Contract.Common.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.IService;
using SCM.Contract.Log.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Models;
using Quantum.FrameWorkCore.Repository;
using Quantum.FrameWorkCore.UnitWorkEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.SyncBefore.IService;
using SCM.Contract.WebApi.IService;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork.IService.Common.UnitWork;
using SCM.Contract.Wing.IService;
using SCM.WMS7.DTO.Chargement;
using SCM.WMS7.DTO.ThirdPartyWarehouse;
using SCM.WMS7.Model.Models.Common;
using SCM.WMS7.Model.ViewModels;
using SCM.WMS7.Service.Inv.ReceiveDeliveryMode;
using SCM.WMS7.Service.Inv.ValuationProcessor;
using SCM.WMS7.Service.Outbound.OutboundOperation;
using SCM.WMS7.Service.Outbound.OutboundOperation.Delivery;
using SCM.WMS7.Service.ThirdPartyWarehouseOperation;
using SCM17.SyncBefore.DTO.GIN;
using SCM17.SyncBefore.DTO.GIN.Process;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using SCM.WMS7.Service.Common.Helper;
using IsolationLevel = System.Transactions.IsolationLevel;


namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.InvOtransfer
{
    public abstract partial class InvOtransferFlowAbstratorProcessor : IInvOtransferFlowProcessor, IHasOwnerData
    {
        /// <summary>
        /// Work context that the constructor resolves every collaborator from; it is also passed on
        /// to SysCodeSetting, CommonMethod and the event log.
        /// </summary>
        protected readonly IWmsWorkContext unity;
        private BaseService baseService;
        /// <summary>
        /// Pending writes, such as the operation record from InventoryOperation, are queued here
        /// and written only when Commit flushes it.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// Used for direct queries on detail rows that are not in the related-data cache, by
        /// GetInvOtransferStatus and AllDetailStatus.
        /// </summary>
        protected CrudRepositoryBase repo;

        protected CacheSysSetting sysSetting;
        
        /// <summary>
        /// Holds the order, its detail lines and its per-step status rows. The constructor does not
        /// create it, so it stays null until SetRelatedData; AllDetails allows for that, but Order,
        /// Process, AllProcesses and PrevProcess dereference it directly.
        /// </summary>
        private CacheInvOtransferRelatedData relatedData;

        public CacheInvOtransferRelatedData RelatedData => relatedData;
        protected CacheOwnerInfo ownerData;

        protected CacheRuleInfo cacheRuleInfo;
       
        protected string orderId;
        private List<string> skuIds;

        /// <summary>
        /// False during a normal execute (set by PreProcessor) and true during a cancel (set by
        /// PreCancelProcess); CheckStatus, CheckProcessDetails and UpdateInvOtransferStatus branch
        /// on it.
        /// </summary>
        private bool isForward = false;

        private bool isProcessIgnoreStatus = false;

        /// <summary>
        /// 二级流程处理步骤，暨验收库存多少件
        /// </summary>


        protected decimal totalQty = 0;

        /// <summary>
        /// Setting it through SkipStep also recomputes inventoryExecuteType.
        /// </summary>
        private int? skipStep;

        private MessageTool messageTool;
        private List<string> serialNos;

        public abstract int Step { get; }

        /// <summary>
        /// 库存操作类型
        /// </summary>
        private InvCommonMethod invcommonMethod;
        /// <summary>
        /// Assigned only by SetDetailProcessInventoryExecuteType, so it keeps its default value
        /// until SkipStep is set to a non-null value.
        /// </summary>
        protected InventoryExecuteType inventoryExecuteType;

        /// <summary>
        /// Captured at construction. LoginUser fetches it again if it is null, but ProcessFlow
        /// reads this field directly.
        /// </summary>
        protected DTO_LOGIN_USER_INFO loginUser;
        protected InvOTransferOptions options;

        protected bool _isEnableUnitWorkWrap;
        /// <summary>
        /// Lazy cache behind AllDetailStatus; Reset clears it so each run queries again.
        /// </summary>
        private List<int> allDetailStatus;

        /// <summary>
        /// The subclass's work for this step; DoProcess runs it after all checks pass and before
        /// the order status is recomputed.
        /// </summary>
        protected abstract void Processor();

        /// <summary>
        /// A processor working in the current work context.
        /// </summary>
        protected InvOtransferFlowAbstratorProcessor() : this(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())
        {
        }

        /// <summary>
        /// Every dependency comes from the given context, so the instance belongs to that context's
        /// unit of work and caches; the login user is read once, here.
        /// </summary>
        protected InvOtransferFlowAbstratorProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.baseService = new BaseService();
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.sysSetting = unity.Resolve<CacheSysSetting>();
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.cacheRuleInfo = unity.Resolve<CacheRuleInfo>();
            this.messageTool = unity.Resolve<MessageTool>();
            this.invcommonMethod = unity.Resolve<InvCommonMethod>();
            this.loginUser = UserContext.GetLoginUser();
        }

        public void SetOptions(InvOTransferOptions options)
        {
            this.options = options;
            
        }



        /// <summary>
        /// Read through the related-data cache on every access; without SetRelatedData this
        /// dereference fails.
        /// </summary>
        public inv_otransfer Order
        {
            get
            {
                return relatedData.GetOrder();
            }
        }

        protected DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (loginUser == null)
                {
                    loginUser = UserContext.GetLoginUser();
                }
                return loginUser;
            }
        }

        /// <summary>
        /// Subclasses override this to report that the next step should run on its own; the base
        /// never does.
        /// </summary>
        public virtual bool IsAutoExceuteNext
        {
            get { return false; }
        }
        protected bool IsForward
        {
            get { return isForward; }
            set
            {
                isForward = value;
            }
        }

        /// <summary>
        /// Assigning a value re-derives inventoryExecuteType right away, so set it after the
        /// processor is constructed and before the step runs.
        /// </summary>
        public int? SkipStep
        {
            get
            {
                return skipStep;
            }
            set
            {
                skipStep = value;
                SetDetailProcessInventoryExecuteType();
            }
        }

        /// <summary>
        /// Null leaves the type unchanged. A value equal to Step gives ForwardForProcess, and any
        /// other value gives ForwardForOtherProcess; for example, Step Allocated with SkipStep
        /// Confirmed gives ForwardForOtherProcess.
        /// </summary>
        private void SetDetailProcessInventoryExecuteType()
        {
            if (SkipStep == null)
            {
                return;
            }
            inventoryExecuteType = InventoryExecuteType.ForwardForSpecifySubStep;

            if (SkipStep != Step)
            {
                inventoryExecuteType = InventoryExecuteType.ForwardForOtherProcess;
            }
            else
            {
                inventoryExecuteType = InventoryExecuteType.ForwardForProcess;
            }
        }

        /// <summary>
        /// Uses the name on this step's status row when there is one, else the MOVE_STATUS
        /// system-code name for Step; CheckStatus and CheckProcessDetails put it into their error
        /// messages.
        /// </summary>
        public virtual string Description
        {
            get
            {
                if (Process != null)
                {
                    return Process.STATUS_NAME;
                }
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, unity);
                return setting.GetDetailName(Step.ToString());
            }
        }


        protected bool IsProcessIgnoreStatus
        {
            get { return isProcessIgnoreStatus; }               
            set { isProcessIgnoreStatus = value; }
        }



        protected owner Owner
        {
            get
            {
                return Order == null ? null : ownerData.GetOwner(Order.OWNER_ID);
            }
        }


        public List<inv_otransfer_detail> AllDetails
        {
            get
            {
                if (relatedData == null)
                {
                    return null;
                }
                return relatedData.GetDetails();
            }
        }

        /// <summary>
        /// The order's status row whose step matches Step, as found by the cache.
        /// </summary>
        public inv_otransfer_status Process
        {
            get
            {
                return relatedData.GetProcess(Step);
            }
        }

        /// <summary>
        /// Reset runs first so flags and cached detail statuses from an earlier order do not carry
        /// into this run; the id is registered with the cache only when one has been set.
        /// </summary>
        public virtual void Init(string orderId)
        {
            Reset();
            this.orderId = orderId;
            if (relatedData != null)
            {
                relatedData.Register(orderId);
            }
        }

        public void Exceute(string id)
        {
            DoProcess(id, false);
        }

        /// <summary>
        /// Runs the step (or, with isCancel, its cancel) on the order, as the outbound flow does:
        /// the checks, the step itself, the order update, the event log and the commit.
        /// </summary>
        private void DoProcess(string id, bool isCancel)
        {
            Init(id);
            // Runs before the hooks because every later step reads Order.
            CheckExist();
            if (isCancel)
            {
                PreCancelProcess();
            }
            else
            {
                PreProcessor();
            }
            // Comes after the hook because both checks depend on the IsForward value that the hook
            // has just set.
            CheckStatus();
            CheckProcessDetails();
            if (isCancel)
            {
                CancelProcessor();
            }
            else
            {
                Processor();
            }
            // Runs after the step work, so the recomputed status reflects detail lines that
            // Processor or CancelProcessor changed.
            UpdateOtransferOrder();
            SendEventLog();
            // The last step; with auto commit off and no force, nothing is written here and the
            // caller must commit.
            Commit();
        }

        /// <summary>Set by SetIgnoreUpdateOrder: the order's status is taken from the loaded lines only.</summary>
        protected bool ProhibitUpdateOrder { get; set; }


        /// <summary>
        /// Leaves skipStep, inventoryExecuteType, SerialStep, ProhibitUpdateOrder, isAutoCommit and
        /// the callbacks untouched, so those carry over between Init calls.
        /// </summary>
        protected virtual void Reset()
        {            
            orderId = null;
            skuIds = null;
            isForward = false;
            isProcessIgnoreStatus = false;       
           allDetailStatus = null;
           totalQty = 0;
        }

        /// <summary>On until SetIsAutoCommit(false); Commit writes only when it is on or forced.</summary>
        private bool isAutoCommit = true;

        public void SetIsAutoCommit(bool isAutoCommit)
        {
            this.isAutoCommit = isAutoCommit;
        }

        /// <summary>
        /// The callback runs before any status is read, so it can change lines that the status
        /// calculation then sees.
        /// </summary>
        public virtual void UpdateOtransferOrder(decimal moveQty = 0)
        {
            if(BeforeUpdateOrderFunc != null)
            {
                BeforeUpdateOrderFunc();
            }
            UpdateOtransferStatus();
            SaveOtherInfo();
        }
        protected virtual void SaveOtherInfo() { }
        /// <summary>
        /// 取消前/KIV 处理操作 一般是订单回复的操作 例如预占会员积分,理赔时恢复会员订单为已发货 此方法为预留方法，目前只有单据退货过账为使用
        /// </summary>
        protected virtual void CancelProcessor()
        {
            //此方法为预留方法，目前只有单据退货过账为使用
        }


        public void SetRelatedData(CacheInvOtransferRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            this.ownerData = ownerData;
        }


        public void SetRuleData(CacheRuleInfo cacheRuleInfo)
        {
            this.cacheRuleInfo = cacheRuleInfo;
        }
        protected virtual void SendEventLog()
        {
            messageTool.SendEventLog(unity);
        }

        /// <summary>
        /// The original status is kept first so InventoryOperation can record the change from old
        /// to new. GetInvOtransferStatus also attaches aggregated rows for lines that are not
        /// loaded, so the detail-based calculation that follows sees the whole order.
        /// </summary>
        protected virtual void UpdateOtransferStatus()
        {
            int orgStatus = Order.OTRANSFER_STATUS_SC;
            var actStatus = GetInvOtransferStatus();
            if (actStatus != null)
            {
                Order.OTRANSFER_STATUS_SC = actStatus.Value;
            }
            CustomizationUpdateStatus();
            UpdateInvOtransferStatus();
            InventoryOperation(orgStatus);
        }
        /// <summary>
        /// 定制化 取消分配会重置部分状态以及更新部分字段【这里之所以如此写 是为了兼容之前的逻辑 后续如有其他客户需求 可配置化实现】
        /// </summary>
        private void CustomizationUpdateStatus()
        {
            // Applies only to the tenant matching this literal: when the order is New and the step
            // is Allocated, the order moves to status 180 if the status row 180 has a begin date.
            if (LoginUser.TTID == "Tbrarito")
            {
                if (Order.OTRANSFER_STATUS_SC == InvOtransferStatus.New && Step == InvOtransferStatus.Allocated)
                {
                    if (relatedData.GetAllProcess().Any(x => x.STATUS == 180 && x.EXECUTE_B_DATE != null))
                    {
                        Order.OTRANSFER_STATUS_SC = 180;
                    }
                }
            }
        }

        /// <summary>
        /// Closed and Voided are set directly. Otherwise the status comes from the distinct line
        /// statuses: it is partial when the lines differ or when their single status is not a flow
        /// step. In the partial case the order takes the system code just before the highest line
        /// status in SEQ_NO order, or that status itself when it is not a flow step. For example,
        /// lines at 20 and 30, with 30 a flow step at SEQ_NO 3, give the code with the highest
        /// SEQ_NO below 3.
        /// </summary>
        protected virtual void UpdateInvOtransferStatus()
        {
            var isPartStatus = false;
            var isForword = IsForward;
            if (Step == InvOtransferStatus.Closed || Step == InvOtransferStatus.Voided)
            {
                Order.OTRANSFER_STATUS_SC = Step;
            }
            else
            {
                List<int> detailStatus = AllDetails
                     .Select(n => n.OTRANSFER_STATUS_SC).Distinct().ToList();
                // Needs at least one detail line, because detailStatus[0] is read whenever the
                // statuses are not already mixed.
                isPartStatus = detailStatus.Count > 1 || !AllProcesses.Any(n => n.STATUS == detailStatus[0]);
                if (isPartStatus)
                {
                    SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, unity);
                    // When CostCheck runs forward (isForword is false), CostCheck is used as the
                    // ceiling instead of the highest line status. Otherwise the highest line
                    // status drives the order status.
                    int maxDetailStatus = Step == InvOtransferStatus.CostCheck && !isForword ? InvOtransferStatus.CostCheck : detailStatus.Max();
                    if (AllProcesses.Any(n => n.STATUS == maxDetailStatus))
                    {
                        var maxStatus = setting.GetDetail(maxDetailStatus.ToString());
                        // Needs a system code ranked below the chosen status; Last throws when
                        // that status has the lowest SEQ_NO in the list.
                        var lowerStatus = setting.Details.OrderBy(n => n.SEQ_NO)
                            .Last(n => n.SEQ_NO < maxStatus.SEQ_NO);

                        Order.OTRANSFER_STATUS_SC = Convert.ToInt32(lowerStatus.SYS_CODE);
                    }
                    else
                    {
                        Order.OTRANSFER_STATUS_SC = maxDetailStatus;
                    }
                }
                else
                {
                    // All lines agree on a flow step: a normal execute sets the order to Step, and
                    // a cancel sets it to the status of the step before it.
                    Order.OTRANSFER_STATUS_SC = !isForword ? Step : PrevProcess.STATUS;
                }
            }
            
            // IsForward is passed as the cancel flag, so an execute stamps this step and a cancel
            // reopens or clears it.
            UpdateOrderProcess(isForword, isPartStatus);

            // Computed after the status rows are stamped, so the operation flow includes this
            // run's dates.
            Order.INV_OTRANSFER_OPERATION_FLOW =  CommonMethod.GetOperationFlowStatus(Order.OTRANSFER_ID, Order.INV_OTRANSFER_OPERATION_FLOW, AllProcesses, "INVOTRANSFER");
        }

        private void UpdateOrderProcess(bool isCancel, bool isPartStatus)
        {
            if (isCancel)
            {
                CancelProcessFlow(isPartStatus);
            }
            else
            {
                ProcessFlow();
            }
        }
        /// <summary>
        /// The begin date is set only once. The end date is set only when the order's status code
        /// is at or above Step; for example, Step 30 with the order left at 20 by a partial status
        /// gets a begin date but no end date.
        /// </summary>
        protected virtual void ProcessFlow()
        {
            // The process row is this step's: its STATUS is Step (as Process and CheckStatus find it).
            inv_otransfer_status processStatus = AllProcesses.First(n => n.STATUS == Step);
            if (processStatus.EXECUTE_B_DATE == null)
            {
                processStatus.EXECUTE_B_DATE = DateTime.Now;
            }
            if (Order.OTRANSFER_STATUS_SC >= Step)
            {
                if (processStatus.EXECUTE_E_DATE == null)
                {
                    processStatus.EXECUTE_E_DATE = DateTime.Now;
                }
            }
            //如果当前状态非取消 需当前状态执行人，忽略是会员本身操作还是运营人员帮助操作
            processStatus.EXECUTE_BY = loginUser.UserID;
            CommonMethod.AutoFillModelData(processStatus, unity, true, true, null);
        }

        /// <summary>
        /// If the order ended Voided or Closed, only that status row is stamped, with the same time
        /// as begin and end. Otherwise only the row sharing this step's SEQ_NO changes: a partial
        /// status keeps it begun but open, and a full undo clears its dates and executor.
        /// </summary>
        private void CancelProcessFlow(bool isPartStatus)
        {
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            foreach (var item in AllProcesses)
            {
                if (Order.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Voided) || Order.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Closed))
                {
                    if (item.STATUS != Order.OTRANSFER_STATUS_SC)
                    {
                        continue;
                    }
                    item.EXECUTE_E_DATE = DateTime.Now;
                    item.EXECUTE_B_DATE = item.EXECUTE_E_DATE;
                    item.EXECUTE_BY = loginUser.UserID;
                }
                else
                {
                    if (item.SEQ_NO != Process.SEQ_NO)
                    {
                        continue;
                    }
                    if (isPartStatus)
                    {
                        if (item.EXECUTE_B_DATE == null)
                        {
                            item.EXECUTE_B_DATE = DateTime.Now;
                        }
                        if (item.EXECUTE_E_DATE != null)
                        {
                            item.EXECUTE_E_DATE = null;
                        }
                        item.EXECUTE_BY = loginUser.UserID;
                    }
                    else
                    {
                        item.EXECUTE_E_DATE = null;
                        item.EXECUTE_B_DATE = null;
                        item.EXECUTE_BY = null;
                    }
                }               
                CommonMethod.AutoFillModelData(item, unity, true, true, null);
            }
        }

        /// <summary>
        /// Lines of this order that are not in the cache are grouped by status, with their
        /// quantities summed, into synthetic rows with LINE_ID 0. For example, two unloaded lines
        /// in one status with quantities 5 and 7 become one row with quantity 12. The shared method
        /// then derives the order status from the loaded lines plus these rows.
        /// </summary>
        protected virtual int? GetInvOtransferStatus()
        {
            var paramsIds = AllDetails.Select(s => s.LINE_ID).ToArray();
            // Gives the query a non-null id to compare against.
            var otransferId = Order.OTRANSFER_ID ?? string.Empty;
            var otherDetailsStatus = repo.GetQueryableByQuery<inv_otransfer_detail>(n => n.OTRANSFER_ID == otransferId && !paramsIds.Contains(n.LINE_ID))
                .GroupBy(n => new { n.OTRANSFER_ID, n.OTRANSFER_STATUS_SC })
                .Select(g => new
                {
                    g.Key.OTRANSFER_ID,
                    g.Key.OTRANSFER_STATUS_SC,
                    OTRANSFER_QTY = g.Sum(n => n.OTRANSFER_QTY),
                    OTRANSFER_ALLOCATED_QTY = g.Sum(n => n.OTRANSFER_ALLOCATED_QTY),
                    OTRANSFER_CONFIRM_QTY = g.Sum(n => n.OTRANSFER_CONFIRM_QTY)
                })
                .ToList()
                .Select(n => new inv_otransfer_detail
                {
                    OTRANSFER_ID = n.OTRANSFER_ID,
                    LINE_ID = 0,
                    OTRANSFER_STATUS_SC = n.OTRANSFER_STATUS_SC,
                    OTRANSFER_QTY = n.OTRANSFER_QTY,
                    OTRANSFER_ALLOCATED_QTY = n.OTRANSFER_ALLOCATED_QTY,
                    OTRANSFER_CONFIRM_QTY = n.OTRANSFER_CONFIRM_QTY
                })
                .ToList();

            // Attached to the cache so AllDetails, which UpdateInvOtransferStatus reads next,
            // includes these rows.
            RelatedData.AttachDetails(otherDetailsStatus);

            //这里如果已经更新过库存单明细 也会新加到getotherdetails里
            return invcommonMethod.GetInvOtransferStatus(Order.OTRANSFER_ID, unity, AllDetails);
        }


        protected List<inv_otransfer_status> AllProcesses
        {
            get
            {
                return relatedData.GetAllProcess();
            }
        }

        protected inv_otransfer_status PrevProcess
        {
            get
            {
                return relatedData.GetPreviousProcess(Step);
            }
        }

        /// <summary>
        /// Queues an operation record that carries the new and original statuses; it is written
        /// only when the unit of work commits.
        /// </summary>
        protected void InventoryOperation(int orgStatus)
        {
            unitOfWorkWrap.Insert(invcommonMethod.BuildOperation(Order.OTRANSFER_ID, OperationType.OTRANSFER, C.R("Processor_BillingVoucher_000011"), C.R("Processor_Inv_000009"), string.Format(C.R("Processor_Inv_000010"), Order.OTRANSFER_STATUS_SC, orgStatus)));
        }

        protected void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
        /// <summary>
        /// Cancelled and Closed orders are always rejected. Unless status checks are ignored, Step
        /// needs a status row. On execute, the step must not have ended and every earlier step must
        /// have begun; on cancel, the step must have begun and no later step may have ended. For
        /// example, with steps at SEQ_NO 1, 2 and 3, executing step 3 fails while step 2 has no
        /// begin date.
        /// </summary>
        private void CheckStatus()
        {
            if (Order.OTRANSFER_STATUS_SC.Equals(CommonStatus.Cancelled) || Order.OTRANSFER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + C.R("订单为[取消]或[关闭]状态,不能{1}"), Order.OTRANSFER_ID, Description));
            }

            //调拨流程强制执行
            if (!IsProcessIgnoreStatus)
            {
                //得到该单所有状态,步骤,执行人,执行时间
                List<inv_otransfer_status> statusModel = relatedData.GetAllProcess();

                inv_otransfer_status nowstatusModel = statusModel.FirstOrDefault(f => f.STATUS == Step);

                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Outbound_000233"), "FLOW000002");
                }

                //正向执行    执行时间不能为空或者不是0001-01-01 00:00:00
                if (isForward)
                {
                    if (nowstatusModel.EXECUTE_B_DATE == null || nowstatusModel.EXECUTE_B_DATE == DateTime.MinValue)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000236"), C.R(nowstatusModel.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME)), "OT000003");
                    }

                    inv_otransfer_status lastStatusModel = statusModel.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.EXECUTE_E_DATE != null && w.EXECUTE_E_DATE != DateTime.MinValue).FirstOrDefault();
                    if (lastStatusModel != null)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000237"), C.R(lastStatusModel.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME)));
                    }
                }
                //反向执行 执行时间不等于0001-01-01 00:00:00
                else
                {

                    if (nowstatusModel.EXECUTE_E_DATE != null && nowstatusModel.EXECUTE_E_DATE != DateTime.MinValue)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000234"), C.R(nowstatusModel.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME)), "FLOW000001");
                    }

                    inv_otransfer_status nextStatusModel = statusModel.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && (w.EXECUTE_B_DATE == null || w.EXECUTE_B_DATE == DateTime.MinValue)).FirstOrDefault();
                    if (nextStatusModel != null)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000239"), C.R(nextStatusModel.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME)));
                    }
                }
            }
        }
        /// <summary>
        /// 验证订单明细状态是否可以分配/取消
        /// </summary>
        private void CheckProcessDetails()
        {
            var details = relatedData.GetDetails();
            if (!IsForward)//反向操作
            {
                //都必须有已经分配或者已经验收的

                if ((Step == InvOtransferStatus.Allocated && !details.Any(a => (a.OTRANSFER_QTY - a.OTRANSFER_ALLOCATED_QTY - a.OTRANSFER_CONFIRM_QTY) > 0))
                    || (Step == InvOtransferStatus.Confirmed && !details.Any(a => a.OTRANSFER_ALLOCATED_QTY > 0)))
                {
                    throw new BusinessException(string.Format("{0}," + C.R("没有可{1}的明细数据,不能{1}"), Order.OTRANSFER_ID, Description));
                }

            }
            else//正向操作
            {
                if ((Step == InvOtransferStatus.Allocated && !details.Any(a => a.OTRANSFER_ALLOCATED_QTY > 0)) || (Step == InvOtransferStatus.Confirmed && !details.Any(a => a.OTRANSFER_STATUS_SC == InvOtransferStatus.Confirmed || a.OTRANSFER_STATUS_SC == InvOtransferStatus.PartConfirmed)))
                {
                    throw new BusinessException(string.Format("{0}," + C.R("没有可取消{1}的明细数据,不能取消{1}"), Order.OTRANSFER_ID, Description));
                }
            }
        }

        #region 【扩展支持接口】

        /// <summary>
        /// Skips the step-order checks in CheckStatus; the Cancelled and Closed check still runs.
        /// </summary>
        public void SetIsProcessIgnoreStatus(bool isProcessIgnoreStatus)
        {
            this.isProcessIgnoreStatus = isProcessIgnoreStatus;
        }
       

        /// <summary>
        /// Affects only where AllDetailStatus reads from: the loaded lines rather than the
        /// database.
        /// </summary>
        public void SetIgnoreUpdateOrder(bool prohibitUpdateOrder)
        {
            this.ProhibitUpdateOrder = prohibitUpdateOrder;
        }
        #endregion

        #region 【支持本库操作】

        protected bool HasSerialStep
        {
            get
            {
                return SerialStep.HasValue;
            }
        }
        /// <summary>
        /// The default PreProcessor sets it to the confirmed move status on each execute.
        /// </summary>
        protected int? SerialStep { get; set; }

        #endregion

        #region 【支持取消操作】
        public void Cancel(string id)
        {
            DoProcess(id, true);
        }
        /// <summary>
        /// 取消前的准备 每个流程都可能不同
        /// </summary>
        protected virtual void PreProcessor()
        {
            // Marks the run as an execute, which CheckStatus, CheckProcessDetails and
            // UpdateInvOtransferStatus rely on.
            IsForward = false;
            SerialStep = InvMoveStatus.Confirmed;
        }
        /// <summary>
        /// 取消前的准备 每个流程都可能不同
        /// </summary>
        protected virtual void PreCancelProcess()
        {
            // Marks the run as a cancel, which sends UpdateOrderProcess down the flow-undo path.
            IsForward = true;
        }
        #endregion

        /// <summary>
        /// The wrapper's pending work is moved into the unit of work and then committed;
        /// forceCommit lets a caller that turned auto commit off flush at the end of its batch.
        /// </summary>
        protected virtual void Commit(bool forceCommit = false)
        {
            if (isAutoCommit || forceCommit)
            {
                unitOfWorkWrap.OnlyCommitToUnitOfWork();
                unitOfWorkWrap.Commit();
            }
        }

        #region 【AllDetailStatus 当ProhibitUpdateOrder=true 时，取当前明细去重后的状态集合】
        /// <summary>
        /// Computed once per run and cached until Reset or the setter. When ProhibitUpdateOrder is
        /// set, it reads the loaded lines; otherwise it queries every line of the order in the
        /// database.
        /// </summary>
        public virtual List<int> AllDetailStatus
        {
            get
            {
                if (allDetailStatus == null)
                {
                    if (this.ProhibitUpdateOrder == true)
                    {
                        var orgDetailsStatusArry = AllDetails.Select(n => n.OTRANSFER_STATUS_SC).Distinct().ToArray();
                        allDetailStatus = orgDetailsStatusArry.ToList();
                    }
                    else
                        allDetailStatus = repo.GetQueryableByQuery<inv_otransfer_detail>(n => n.OTRANSFER_ID == Order.OTRANSFER_ID).Select(n => n.OTRANSFER_STATUS_SC).Distinct().ToList();
                }
                           
                return allDetailStatus;
            }

            set
            {
                allDetailStatus = value;
            }
        }
        #endregion

        /// <summary>
        /// Called at the start of UpdateOtransferOrder when set, before any status is derived.
        /// </summary>
        public Action BeforeUpdateOrderFunc { get; set; }
    }
}
