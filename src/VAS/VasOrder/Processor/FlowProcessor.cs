/*
 * Template for running or undoing one step of a VAS order's workflow. Process registers the order
 * by id, registers the step and the order's status rows with a ProcessStepManager, checks that the
 * order exists and is not closed, runs the subclass's DoProcess, then updates the order info, the
 * step's begin/end dates and the order status in that order. The execute variant stamps begin and
 * end dates and moves the order status forward from those dates; the cancel variant clears the
 * dates and moves the status back to the part status or to what the previous step's dates imply.
 * Per-order data comes from IVasOrderRelatedData, resolved once in the constructor and
 * re-registered on each call.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extention;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound.Receipt;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Production.Stockup;
using SCM.WMS7.Service.VAS.IService;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// Undo side of a step; Cancel runs the same Process pipeline, with DoProcess supplied by the
    /// concrete step.
    /// </summary>
    public abstract class VasOrderCancelFlowAbstratorProcessor : VasOrderFlowAbstratorProcessor, IVasOrderCancelFlowProcessor, ICancelProcessor
    {
        /// <summary>
        /// True when the step still has work after the undo; it decides whether the begin date
        /// survives and whether the status becomes the part status.
        /// </summary>
        protected abstract bool IsStepProcessing();

        protected VasOrderCancelFlowAbstratorProcessor(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public void Cancel(string id)
        {
            Process(id);
        }

        protected override void UpdateOrderProcess()
        {
            // Steps the manager marks as outside the flow keep their dates untouched.
            if (stepManager.IsIgnoneFlowProcess(Step))
            {
                return;
            }
            var process = OrderProcess;
            bool isProcessing = IsStepProcessing();
            // The end date is always cleared on cancel; the begin date is cleared too only when
            // the step no longer counts as processing.
            process.EXECUTE_E_DATE = null;
            if (!isProcessing)
            {
                process.EXECUTE_B_DATE = null;
            }
        }

        protected override void UpdateOrderStatus()
        {
            if (stepManager.IsIgnoneProcess(Step))
            {
                return;
            }
            // Fully undone: the order falls back to the status implied by the previous step's
            // begin and end dates.
            if (!IsStepProcessing())
            {
                Order.VAS_STATUS_SC = stepManager.GetPreviousStatus(Step, GetPreviousProcess());
                return;
            }
            // Still partly done: the order shows the step's part status.
            Order.VAS_STATUS_SC = stepManager.StepProcessStatus.PartStatus;
        }

        private int GetPreviousProcess()
        {
            // Status rows sorted by SEQ_NO; the row whose STATUS equals the step code is located.
            // Example: rows with SEQ_NO 1, 2, 3 and this step at index 2 read the dates of the row
            // at index 1.
            var statusList = relatedData.GetStatus().OrderBy(a => a.SEQ_NO).ToList();
            int index = statusList.FindIndex(n => n.STATUS == Step.ToString());
            // Index 0 (first step) and -1 (step not among the rows) both throw, as neither has a
            // previous row.
            if (index <= 0)
            {
                throw new ArgumentException(C.R(string.Format("流程{0}已经是第一个执行步骤", Step)));
            }
            var previous = statusList[index - 1];
            return CommonMethod.GetProcessStatus(previous.EXECUTE_B_DATE, previous.EXECUTE_E_DATE);
        }
    }

    public abstract class VasOrderExecuteFlowAbstratorProcessor : VasOrderFlowAbstratorProcessor, IVasOrderFlowProcessor, IFlowProcessor, IProcessor
    {
        /// <summary>
        /// True while the step still has work left; while it is true the end date is not stamped.
        /// </summary>
        protected abstract bool IsStepInCompleted();

        protected VasOrderExecuteFlowAbstratorProcessor(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public void Exceute(string id)
        {
            Process(id);
        }

        protected override void UpdateOrderProcess()
        {
            if (stepManager.IsIgnoneFlowProcess(Step))
            {
                return;
            }
            var process = OrderProcess;
            bool isInCompleted = IsStepInCompleted();
            // The begin date is set on the first run only, so repeated runs keep the first start
            // time.
            if (process.EXECUTE_B_DATE == null)
            {
                process.EXECUTE_B_DATE = DateTime.Now;
            }
            // The end date is stamped once, on the first run that leaves the step complete.
            // Example: a partial run sets only the begin date; a later complete run adds the end
            // date.
            if (!isInCompleted)
            {
                if (process.EXECUTE_E_DATE == null)
                {
                    process.EXECUTE_E_DATE = DateTime.Now;
                }
            }
        }

        protected override void UpdateOrderStatus()
        {
            // No change when the step is ignored or when the step manager's check on the current
            // VAS_STATUS_SC is false.
            if (stepManager.IsIgnoneProcess(Step) || !stepManager.HasPartStausOrBeforeStep(Order.VAS_STATUS_SC))
            {
                return;
            }
            // The new status comes from this step's begin/end dates, which UpdateOrderProcess has
            // just written.
            Order.VAS_STATUS_SC = stepManager.GetStepStatus(Step, CommonMethod.GetProcessStatus(OrderProcess.EXECUTE_B_DATE, OrderProcess.EXECUTE_E_DATE));
        }
    }

    public abstract partial class VasOrderFlowAbstratorProcessor : IOrderFlowProcessor
    {
        protected ProcessStepManager stepManager;

        protected IWmsWorkContext unity;

        protected IVasOrderRelatedData relatedData;

        /// <summary>
        /// Both unit-of-work types are resolved here; subclasses use unitOfWork for inserts.
        /// </summary>
        protected UnitOfWork<scmwmsContext> oldUnitOfWork;

        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>
        /// 子类复写步骤时同步赋值
        /// </summary>
        public abstract int Step { get; }

        protected abstract void DoProcess();
        /// <summary>
        /// 更新流程时间
        /// </summary>
        protected abstract void UpdateOrderProcess();
        /// <summary>
        /// 根据流程时间与下一步流程
        /// </summary>
        protected abstract void UpdateOrderStatus();

        protected abstract void UpdateOrderInfo();

        
        protected NextNumGenService nextNumberGenService;

        protected InvTransRecord invTransRecord;

        protected VasOrderFlowAbstratorProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.relatedData = unity.Resolve<IVasOrderRelatedData>();
            this.oldUnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.nextNumberGenService = unity.Resolve<NextNumGenService>();
            this.invTransRecord = unity.Resolve<InvTransRecord>();
            // Step manager for the ProcessStepManager.ASSEMBLY flow; it learns the current step
            // and status list in Init.
            this.stepManager = new ProcessStepManager(ProcessStepManager.ASSEMBLY, unity);
        }

        /// <summary>
        /// Read from relatedData on every access, so it reflects the order registered by the latest
        /// Init.
        /// </summary>
        protected List<vas_order_detail> AllOrderDetails
        {
            get
            {
                return relatedData.GetDetails();
            }
        }

        private List<vas_order_detail> processOrderDetails;

        /// <summary>
        /// Defaults lazily to all lines; Reset clears the cache so each Process call starts from
        /// the current order.
        /// </summary>
        protected virtual List<vas_order_detail> ProcessOrderDetails
        {
            get
            {
                if (processOrderDetails == null)
                {
                    processOrderDetails = AllOrderDetails;
                }
                return processOrderDetails;
            }
            set
            {
                this.processOrderDetails = value;
            }
        }

        /// <summary>
        /// The status row of this step, whose EXECUTE_B_DATE and EXECUTE_E_DATE the Update methods
        /// change.
        /// </summary>
        public vas_status OrderProcess
        {
            get
            {
                return relatedData.GetStatus(Step);
            }
        }

        public bool IsAutoExceuteNext { get { return false; } }

        public vas_order Order
        {
            get
            {
                return relatedData.GetOrder();
            }
        }

        private BaseService fillService;

        protected BaseService FillService
        {
            get
            {
                if (fillService == null)
                {
                    fillService = new BaseService();
                }
                return fillService;
            }
        }

        /// <summary>
        /// Cached after the first read and not cleared by Reset, so later Process calls on the same
        /// instance see the first total.
        /// </summary>
        private decimal? vasConfirmQty;

        public decimal VasConfirmQty
        {
            get
            {
                if (vasConfirmQty == null)
                {
                    // Sum skips null VASED_QTY values; the total is 0 when there are no pick rows.
                    vasConfirmQty = relatedData.GetPickDetails().Sum(n => n.VASED_QTY).GetValueOrDefault();
                }
                return vasConfirmQty.Value;
            }
        }

        private void Init(string id)
        {
            // The order must be registered first, since the status list for the step manager is
            // read from relatedData.
            relatedData.Register(id);
            stepManager.Register(Step, relatedData.GetStatus().Select(n => new ProcessStatusList()
            {
                Descr = n.STATUS_NAME,
                Status = n.STATUS.ToInt(),
                SeqNo = n.SEQ_NO.GetValueOrDefault()
            }).ToList());
            // Clears per-order caches left from a previous Process call on this instance.
            Reset();
        }

        protected virtual void Reset()
        {
            processOrderDetails = null;
        }

        public void Process(string id)
        {

            // Order matters: Init loads the data that the checks, DoProcess and UpdateOrder read.
            this.Init(id);
            this.CheckExist();
            this.CheckOrderStatusCompleted();
            this.DoProcess();
            this.UpdateOrder();

        }

        private void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        private void CheckOrderStatusCompleted()
        {
            // An order whose status is VasStatus.Closed is rejected before any work is done.
            if (Order.VAS_STATUS_SC.Equals(VasStatus.Closed) || Order.VAS_STATUS_SC.Equals(VasStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已[取消]或[关闭]"), C.R("DISASSEMBLY_ID"), Order.VAS_ORDER_ID));
            }
        }

        private void UpdateOrder()
        {
            // Info first, then dates, then status: the execute variant derives the status from the
            // dates written just before.
            UpdateOrderInfo();
            UpdateOrderProcess();
            UpdateOrderStatus();
        }
    }
}  
