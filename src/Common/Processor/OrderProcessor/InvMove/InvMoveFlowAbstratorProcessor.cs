/*
 * Base for one step of an inventory move order's flow. Exceute and Cancel both go through
 * DoProcess. Init clears per-order state and registers the id with the shared
 * CacheInvMoveRelatedData. Then the order must exist, the Pre hook sets the direction, and the
 * status and detail checks run. Serials load, the subclass's Processor or CancelProcessor runs,
 * the header is updated when auto-commit is on, and the event log and commit follow. Order,
 * AllDetails and Process all read from the related data, so SetRelatedData must be called before
 * running; the setters let several processors share one cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Processor.SerialProcessor;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.CommonModels;

using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;

using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Condition.XmlNodeFactor;
using SCM.WMS7.Service.Condition.XmlNodeFactor.Data;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.InvMove
{
    public abstract partial class InvMoveFlowAbstratorProcessor : SCM.WMS7.Service.Common.Processor.IInvMoveFlowProcessor, IHasOwnerData
    {
        protected readonly IWmsWorkContext unity;
        private BaseService baseService;    
        /// <summary>
        /// Pending writes such as the operation history row are queued here; Commit writes them
        /// only when auto-commit is on or forced.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        protected CrudRepositoryBase repo;   
        protected CacheSysSetting sysSetting;

        private CacheInvMoveRelatedData relatedData;
        public CacheInvMoveRelatedData RelatedData => relatedData;
        protected CacheOwnerInfo ownerData;
        protected CacheRuleInfo cacheRuleInfo;

        protected string orderId;        
        private List<string> skuIds;       

        /// <summary>
        /// Set false by PreProcessor and true by PreCancelProcess; CheckStatus and
        /// CheckProcessDetails choose their checks by it, and UpdateMoveProcess passes it on.
        /// </summary>
        private bool isForward;

        /// <summary>
        /// When true, CheckStatus skips the per-step date checks but still rejects cancelled or
        /// closed orders. Reset clears it on every Init, so it must be set after Init to take
        /// effect.
        /// </summary>
        private bool isProcessIgnoreStatus;

        /// <summary>
        /// 处理数量，用于处理后订单状态计算
        /// </summary>
        protected decimal totalQty;

        private int? skipStep;

        private MessageTool messageTool;

        #region 成员
        private List<string> serialNos;
        private InvCommonMethod invcommonMethod;
        private List<inv_move_serial_detail> serials;

        protected InventoryExecuteType inventoryExecuteType;
        #endregion

        /// <summary>
        /// A processor working in the current work context.
        /// </summary>
        protected InvMoveFlowAbstratorProcessor() : this(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())
        {
        }

        /// <summary>
        /// Each service comes from the given work context; the related data is not resolved here
        /// and has to come through SetRelatedData.
        /// </summary>
        protected InvMoveFlowAbstratorProcessor(IWmsWorkContext unity)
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
        }

        /// <summary>
        /// The move status code this processor handles. It selects the Process row, drives
        /// CheckStatus and CheckProcessDetails, and is compared with SkipStep.
        /// </summary>
        public abstract int Step { get; }
        protected abstract void Processor();
        protected abstract void UpdateMoveInfo(decimal moveQty);

        public inv_move Order => relatedData.GetOrder();

        private DTO_LOGIN_USER_INFO loginUser;
        /// <summary>
        /// Fetched from UserContext on first use and kept for the life of the instance; Reset does
        /// not clear it.
        /// </summary>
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

        public virtual bool IsAutoExceuteNext => false;

        protected bool IsForward { get => isForward; set => isForward = value; }

        public int? SkipStep
        {
            get => skipStep;
            set
            {
                skipStep = value;
                SetDetailProcessInventoryExecuteType();
            }
        }

        /// <summary>
        /// 设置明细库存执行类型
        /// </summary>
        private void SetDetailProcessInventoryExecuteType()
        {
            // A null SkipStep leaves inventoryExecuteType unchanged. Otherwise the NoNeedExecute
            // value is always replaced: Execute when SkipStep equals this processor's Step (e.g.
            // 30 on Step 30), SkipStepExecute for any other value.
            if (SkipStep == null) return;
            inventoryExecuteType = InventoryExecuteType.NoNeedExecute;
            if (SkipStep == Step)
            {
                inventoryExecuteType = InventoryExecuteType.Execute;
            }
            else
            {
                inventoryExecuteType = InventoryExecuteType.SkipStepExecute;
            }
        }




        /// <summary>
        /// Step name shown in error messages: the STATUS_NAME of this step's process row when one
        /// exists, else the MOVE_STATUS code name for Step.
        /// </summary>
        public virtual string Description
        {
            get
            {
                if (Process != null)
                {
                    return Process.STATUS_NAME;
                }
                SysCodeSetting s = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, unity);
                return s.GetDetailName(Step.ToString());
            }
        }

        protected bool IsProcessIgnoreStatus { get => isProcessIgnoreStatus; set => isProcessIgnoreStatus = value; }

        /// <summary>Set by SetIgnoreUpdateOrder: the order header is not updated.</summary>
        protected bool ProhibitUpdateOrder { get; set; }

        protected owner Owner
        {
            get
            {
                if (Order == null) return null;
                return ownerData.GetOwner(Order.OWNER_ID, false);
            }
        }

        public List<inv_move_detail> AllDetails
        {
            get
            {
                if (relatedData == null) return null;
                return relatedData.GetDetails();
            }
        }

        public inv_move_status Process
        {
            get
            {
                return relatedData.GetProcess(Step);
            }
        }


        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderId"></param>
        public virtual void Init(string orderId)
        {
            // Reset comes first so that state from a previous order does not carry into this one;
            // without related data, only the id is kept.
            Reset();
            this.orderId = orderId;

            if (relatedData != null)
            {
                relatedData.Register(orderId);
            }
        }

        public void Exceute(string id)
        {
            DoProcess(id);
        }

        /// <summary>
        /// Runs the step (or, with isCancel, its cancel) on the order, as the outbound flow does:
        /// the checks, the step itself, the order update (with auto-commit), the event log and the commit.
        /// </summary>
        private void DoProcess(string id, bool isCancel = false)
        {
            Init(id);
            CheckExist();
            if (isCancel)
            {
                PreCancelProcess();
            }
            else
            {
                PreProcessor();
            }
            // The checks run after the Pre hook because CheckStatus and CheckProcessDetails depend
            // on the IsForward it sets, and LoadSerials depends on its SerialStep.
            CheckStatus();
            CheckProcessDetails();
            LoadSerials();
            if (isCancel)
            {
                CancelProcessor();
            }
            else
            {
                Processor();
            }
            // Without auto-commit the caller commits the batches and updates the header once for all of them
            // (InvMoveAppService.UpdateMove, with their total), as the outbound flow leaves it to its caller.
            if (isAutoCommit)
            {
                UpdateMoveOrder();
            }
            // The event log is sent before Commit, and Commit does nothing when auto-commit is
            // off.
            SendEventLog();
            Commit();
        }


        /// <summary>
        /// Clears only per-order state; skipStep, SerialStep, ProhibitUpdateOrder, isAutoCommit,
        /// serialNos and the login user carry over from one order to the next.
        /// </summary>
        protected virtual void Reset()
        {
            orderId = null;
            skuIds = null;
            isForward = false;
            isProcessIgnoreStatus = false;
            allDetailStatus = null;
            totalQty = 0m;
            serials = null;
        }

        /// <summary>On until SetIsAutoCommit(false); Commit writes only when it is on or forced.</summary>
        private bool isAutoCommit = true;

        public void SetIsAutoCommit(bool isAutoCommit)
        {
            this.isAutoCommit = isAutoCommit;
        }


        /// <summary>
        /// 更新出库信息
        /// </summary>
        /// <param name="moveQty">出库的数量,即[处理数量]</param>
        public virtual void UpdateMoveOrder(decimal moveQty = 0)
        {
            // The optional hook runs before any header field changes.
            BeforeUpdateOrderFunc?.Invoke();
            // A positive moveQty overrides the quantity gathered during processing: moveQty 3 with
            // totalQty 5 passes 3, while the default 0 passes 5.
            UpdateMoveInfo(moveQty > 0 ? moveQty : totalQty);
            UpdateMoveStatus();
            SaveOtherInfo();
        }

        protected virtual void SaveOtherInfo()
        {

        }

        protected virtual void CancelProcessor()
        {

        }

        /// <summary>
        /// 设置缓存数据中心
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelatedData(CacheInvMoveRelatedData relatedData)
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
        /// 更新订单流程状态与操作历史
        /// </summary>
        protected virtual void UpdateMoveStatus()
        {
            //先记录原有订单流程
            var orgStatus = Order.MOVE_STATUS_SC;

            //处理流程单据状态
            var newStatus = GetInvMoveStatus();
            // A null status from GetInvMoveStatus keeps the current one. The original is captured
            // first so that the history row can show both.
            if (newStatus.HasValue)
            {
                Order.MOVE_STATUS_SC = newStatus.Value;
            }
            UpdateMoveProcess(orgStatus);


            //处理单据历史日志
            InventoryOperation(orgStatus);
        }

        /// <summary>
        /// 获取[调拨单]状态 
        /// </summary>
        protected virtual int? GetInvMoveStatus()
        {
            decimal[] allLineIds = AllDetails.Select(s => s.LINE_ID).ToArray();
            // Lines not loaded into AllDetails are summed in SQL, one row per status with LINE_ID
            // 0. For example, unloaded lines of status 20 with MOVE_QTY 5 and 7 give one row with
            // 12. These rows are attached to the related data before the status is computed from
            // AllDetails.
            List<inv_move_detail> todoDetails = repo.SqlQuery<inv_move_detail>($@"SELECT DISTINCT MOVE_ID,0 AS LINE_ID,MOVE_STATUS_SC,SUM(MOVE_QTY) AS MOVE_QTY,SUM(MOVE_ALLOCATED_QTY) AS MOVE_ALLOCATED_QTY,SUM(MOVE_CONFIRM_QTY) AS MOVE_CONFIRM_QTY 
FROM INV_MOVE_DETAIL WHERE MOVE_ID = @MOVE_ID AND LINE_ID NOT IN ({string.Join(",", allLineIds.ToArray())}) GROUP BY MOVE_ID,MOVE_STATUS_SC", new { MOVE_ID = Order.MOVE_ID });
            RelatedData.AttachDetails(todoDetails);
            return invcommonMethod.GetInvMoveStatus(Order.MOVE_ID, unity, AllDetails, true, 0);
        }


        /// <summary>
        /// 更新调拨单流程
        /// </summary>
        /// <param name="orgStatus"></param>
        protected virtual void UpdateMoveProcess(int orgStatus)
        {
            //调拨单$$$$$更新流程状态
            invcommonMethod.UpdateInvMoveStatus(unity, relatedData, Step, IsForward, true);
        }

        protected void InventoryOperation(int orgStatus)
        {
            // The history row is only queued on unitOfWorkWrap and is written when the wrap is
            // committed; its text takes the new status first and the original second.
            unitOfWorkWrap.Insert(invcommonMethod.BuildOperation(Order.MOVE_ID, OperationType.MOVE, C.R("Processor_BillingVoucher_000011"), 
                C.R("Processor_Inv_000009"), 
                $"{string.Format(C.R("Processor_Inv_000010"), Order.MOVE_STATUS_SC, orgStatus)}"));
        }

        protected void CheckExist()
        {
            if (this.Order == null) { throw new BusinessException(C.R("AssetsManager_000018")); }
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        private void CheckStatus()
        {
            // Cancelled or closed orders are rejected on both paths, even when the per-step checks
            // are ignored.
            if (Order.MOVE_STATUS_SC.Equals(CommonStatus.Cancelled) || Order.MOVE_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + C.R("订单为[取消]或[关闭]状态,不能{1}"), Order.MOVE_ID, Description));
            }

            //自身流程检查
            if (!IsProcessIgnoreStatus)
            {
                List<inv_move_status> allstatusModels = relatedData.GetAllProcess();
                //第一个流程在调单建立时已经生成,一定不为null
                var nowstatusModel = allstatusModels.FirstOrDefault(f => f.STATUS == Step);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Outbound_000233"), "FLOW000002");
                }
                // With IsForward (set by PreCancelProcess), the step must have begun, meaning
                // EXECUTE_B_DATE is set and not MinValue, and no later step by SEQ_NO may have
                // ended.
                if (IsForward)
                {
                    if (nowstatusModel.EXECUTE_B_DATE == null || nowstatusModel.EXECUTE_B_DATE.HasValue == false || nowstatusModel.EXECUTE_B_DATE == DateTime.MinValue)
                    {
                        var msg = String.Format(C.R("Outbound_000236"), C.R(nowstatusModel.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME));
                        throw new BusinessException(msg, "OT000003");
                    }
                    //校验后续流程当前流程后面的所有流程中是否已有操作历史
                    var nextTipStatus = allstatusModels.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.EXECUTE_E_DATE != null && w.EXECUTE_E_DATE != DateTime.MinValue).FirstOrDefault();

                    if (nextTipStatus != null)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000237"), C.R(nextTipStatus.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME)));
                    }
                }
                else
                {
                    // Otherwise the step must not have ended yet, and every earlier step must have
                    // begun; e.g. running SEQ_NO 2 fails if SEQ_NO 1 has no begin date.
                    if (nowstatusModel.EXECUTE_E_DATE != null && nowstatusModel.EXECUTE_E_DATE != DateTime.MinValue)
                    {
                        var msg = string.Format(C.R("Outbound_000234"), C.R(nowstatusModel.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME));
                        throw new BusinessException(msg, "FLOW000001");
                    }
                    var beforNextTipStatus = allstatusModels.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && (w.EXECUTE_B_DATE == null || w.EXECUTE_B_DATE == DateTime.MinValue)).FirstOrDefault();
                    if (beforNextTipStatus != null)
                        throw new BusinessException(string.Format(C.R("Outbound_000239"), C.R(beforNextTipStatus.STATUS_NAME), nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME)));
                }
            }
        }
        /// <summary>
        /// 检查出库单明细
        /// </summary>
        private void CheckProcessDetails()
        {
            var details = relatedData.GetDetails();
            if (!IsForward)
            {
                // && binds tighter than ||, so this reads as (Allocated, and no line with MOVE_QTY
                // − allocated − confirmed above 0) or (Confirmed, and no allocated line). A line
                // at 10 − 6 − 4 = 0 leaves nothing to allocate, and other steps pass unchecked.
                if (this.Step == InvMoveStatus.Allocated && !details.Any(a => a.MOVE_QTY - a.MOVE_ALLOCATED_QTY - a.MOVE_CONFIRM_QTY > 0) ||
                    this.Step == InvMoveStatus.Confirmed && !details.Any(a => a.MOVE_ALLOCATED_QTY > 0))
                {
                    throw new BusinessException(string.Format("{0}," + C.R("没有可{1}的明细数据,不能{1}"), Order.MOVE_ID, Description));
                }   
            }
            else
            {
                // Cancelling needs some allocated quantity, whatever the step.
                if (!details.Any(a => a.MOVE_ALLOCATED_QTY > 0))
                {
                    throw new BusinessException(string.Format("{0}," + C.R("没有可取消{1}的明细数据,不能取消{1}"), Order.MOVE_ID, Description));
                }
            }
        }

        public void SetIsProcessIgnoreStatus(bool isProcessIgnoreStatus)
        {
            this.isProcessIgnoreStatus = isProcessIgnoreStatus;
        }

        /// <summary>
        /// Also makes AllDetailStatus read the in-memory details instead of the database.
        /// </summary>
        public void SetIgnoreUpdateOrder(bool prohibitUpdateOrder)
        {
            this.ProhibitUpdateOrder = prohibitUpdateOrder;
        }



        protected bool HasSerialStep => SerialStep.HasValue;

        /// <summary>
        /// Set to Confirmed by PreProcessor; when it has a value, LoadSerials queries serial rows,
        /// otherwise serials stay an empty list.
        /// </summary>
        protected int? SerialStep { get; set; }

        /// <summary>
        /// 取消
        /// </summary>
        /// <returns></returns>
        public void Cancel(string id)
        {
            DoProcess(id, true);
        }




        protected virtual void PreProcessor()
        {
            IsForward = false;
            SerialStep = InvMoveStatus.Confirmed;
        }

        protected virtual void PreCancelProcess()
        {
            IsForward = true;
        }

        private void LoadSerials()
        {
            // Serials load once per run, since Reset clears them. The query covers only this
            // order's loaded lines and, when serialNos is set, only those serial numbers.
            if (this.serials == null)
            {
                if (HasSerialStep)
                {
                    var lineIds = relatedData.GetDetails().Select(s => s.LINE_ID).Distinct().ToList();

                    IQueryable<inv_move_serial_detail> q = repo.GetQueryableByQuery<inv_move_serial_detail>(d => d.MOVE_ID == Order.MOVE_ID && lineIds.Contains(d.LINE_ID));
                    if (serialNos != null)
                    {
                        q = q.Where(n => serialNos.Contains(n.SERIAL_NO));
                    }
                    serials = q.ToList();
                }
                else
                {
                    serials = new List<inv_move_serial_detail>();
                }
            }
        }

        #region 自动提交数据库
        protected virtual void Commit(bool forceCommit = false)
        {
            // Both unit-of-work calls are skipped unless auto-commit is on or the caller forces
            // the commit.
            if (isAutoCommit || forceCommit)
            {
                unitOfWorkWrap.OnlyCommitToUnitOfWork();
                unitOfWorkWrap.Commit();
            }
        }
        #endregion

        #region 成员

        private List<int> allDetailStatus;
        public virtual List<int> AllDetailStatus
        {
            get
            {
                // Cached until Reset or the setter replaces it. With ProhibitUpdateOrder, the
                // statuses come from the in-memory details; otherwise they are read distinct from
                // INV_MOVE_DETAIL for the order.
                if (allDetailStatus == null)
                {
                    if (this.ProhibitUpdateOrder)
                    {
                        var noDbDetailStatusList = AllDetails.Select(n => n.MOVE_STATUS_SC).Distinct().ToArray();
                        allDetailStatus = (allDetailStatus ?? new List<int>()).Union(noDbDetailStatusList).ToList();

                    }
                    else
                    {
                        allDetailStatus = repo.GetQueryableByQuery<inv_move_detail>(n => n.MOVE_ID == Order.MOVE_ID)
                            .Select(n => n.MOVE_STATUS_SC).Distinct().ToList();
                    }                    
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
        /// Invoked first in UpdateMoveOrder, when set.
        /// </summary>
        public Action BeforeUpdateOrderFunc { get; set; }
    }
}
