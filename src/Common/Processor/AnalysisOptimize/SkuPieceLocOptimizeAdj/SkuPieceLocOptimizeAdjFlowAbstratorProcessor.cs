/*
 * Base class for each step of a pick-location optimisation order's flow. Exceute loads the order
 * by id, registers the step list with a ProcessStepManager and rejects missing or closed orders.
 * It then runs the derived step's DoProcess and writes back the step record (start, end, user) and
 * the order's EXECUTE_STATUS. Cancel reuses the same path with IsForward set, which makes derived
 * steps skip their checks and makes the write-back roll the step back instead. Derived classes
 * supply Step, DoProcess and the two completion tests, which the write-back uses to choose dates
 * and status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.ConvertValue;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUIHelper;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>
    /// 零拣位优化调整流程
    /// </summary>
    public abstract class SkuPieceLocOptimizeAdjFlowAbstratorProcessor : ISkuPieceLocOptimizeAdjFlowProcessor
    {
        /// <summary>
        /// 订单数据
        /// </summary>
        protected ISkuPieceLocOptimizeAdjRelatedData relatedData;
        protected ProcessStepManager stepManager;
        protected Quantum.Framework.IWmsWorkContext unity;

        /// <summary>
        /// True only on the cancel path; set by Cancel before Exceute runs and read by UpdateOrder
        /// and by derived DoProcess.
        /// </summary>
        protected bool IsForward = false;

        /// <summary>
        /// 当前步骤
        /// </summary>
        public abstract int Step { get; }

        public SkuPieceLocOptimizeAdjFlowAbstratorProcessor(ISkuPieceLocOptimizeAdjRelatedData relatedData, Quantum.Framework.IWmsWorkContext unity)
        {
            this.relatedData = relatedData;
            this.stepManager = new ProcessStepManager(ProcessStepManager.SkuPieceLocOptimizeAdj, unity);
            this.unity = unity;
        }

        /// <summary>
        /// Read through relatedData on every access, so it is only valid after Init has registered
        /// the id.
        /// </summary>
        public sku_piece_loc_optimize_adj Order { get => relatedData.GetOrder(); }
        public bool IsAutoExceuteNext { get => false; }
        public sku_piece_loc_optimize_adj_sts Process { get => relatedData.GetStatus(Step); }

        protected abstract void DoProcess();

        #region 抽象方法
        /// <summary>
        /// 判断当前步骤是否完成
        /// </summary>
        /// <returns></returns>
        protected abstract bool IsStepInCompleted();

        /// <summary>
        /// 判断步骤是否未完成
        /// </summary>
        /// <returns></returns>
        protected abstract bool IsStepNotInComplate();
        #endregion

        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="id"></param>
        public void Cancel(string id)
        {
            this.IsForward = true;
            Exceute(id);
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="id"></param>
        public void Exceute(string id)
        {
            // Init must come first: Order, Process and the step manager all depend on the data it
            // registers.
            Init(id);
            CheckExist();
            CheckOrderStatusCompleted();
            DoProcess();
            UpdateOrder();
        }

        private void Init(string id)
        {
            relatedData.Register(id);
            // Every status row becomes a step entry; a missing SEQ_NO becomes 0.
            stepManager.Register(this.Step, relatedData.GetStatus().Select(n => new ProcessStatusList()
            {
                Descr = n.STATUS_NAME,
                Status = n.STATUS,
                SeqNo = n.SEQ_NO.GetValueOrDefault()
            }).ToList());
            this.Reset();
        }

        protected void UpdateOrder()
        {
            // Cancel writes the order status before the step record. A normal run stamps the step
            // record first because the new order status is derived from its start and end dates.
            if (this.IsForward)
            {
                this.UpdateCancelOrderStatus();
                this.UpdateCancelOrderProcess();
            }
            else
            {
                this.UpdateOrderProcess();
                this.UpdateOrderStatus();
            }
        }

        private void UpdateCancelOrderStatus()
        {
            if (this.stepManager.IsIgnoneProcess(this.Step))
            {
                return;
            }
            // Status is only rolled back when the step manager reports no later step for the
            // current status. With no data left it becomes the previous step's status; otherwise
            // it becomes the part status.
            if (!this.stepManager.HasAfterStep(this.Order.EXECUTE_STATUS))
            {
                if (this.IsStepNotInComplate())
                {
                    this.Order.EXECUTE_STATUS = stepManager.GetPreviousStatus(this.Step, this.relatedData.GetStatus());
                }
                else
                {
                    this.Order.EXECUTE_STATUS = stepManager.StepProcessStatus.PartStatus;
                }
            }
        }

        private void UpdateCancelOrderProcess()
        {
            var process = this.Process;
            // Nothing left: the step record returns to never started.
            if (this.IsStepNotInComplate())
            {
                process.EXECUTE_E_DATE = null;
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_BY = null;
            }
            else
            {
                process.EXECUTE_E_DATE = null;
                // Data remains: the step is reopened as in progress, keeping any earlier start
                // time.
                process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
            }
        }

        private void UpdateOrderStatus()
        {
            if (this.stepManager.IsIgnoneProcess(this.Step) || !this.stepManager.HasPartStausOrBeforeStep(this.Order.EXECUTE_STATUS))
            {
                return;
            }
            this.Order.EXECUTE_STATUS = this.stepManager.GetStepStatus(this.Step, CommonMethod.GetProcessStatus(Process.EXECUTE_B_DATE, Process.EXECUTE_E_DATE));
        }

        private void UpdateOrderProcess()
        {
            var process = this.Process;
            var isStepInCompleted = this.IsStepInCompleted();
            // Start and end times are filled once and then kept, even if the step later stops
            // being complete; the user is overwritten on every run.
            process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
            if (isStepInCompleted)
            {
                process.EXECUTE_E_DATE = process.EXECUTE_E_DATE ?? DateTime.Now;
            }
            process.EXECUTE_BY = unity.Identity.UserId;
        }

        protected virtual void Reset()
        {

        }

        private void CheckExist()
        {
            if (this.Order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        private void CheckOrderStatusCompleted()
        {
            if (this.Order.EXECUTE_STATUS.Equals(SkuPieceLocOptimizeAdjStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已[关闭]"), C.R("SKU_PIECE_LOC_OPTIMIZE_ADJ_ID"), this.Order.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID));
            }
        }

        public void SetRelatedData(ISkuPieceLocOptimizeAdjRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }
    }
}
