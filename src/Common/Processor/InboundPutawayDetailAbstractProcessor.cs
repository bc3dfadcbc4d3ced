/*
 * Serves as the shared base for processors of the putaway step of an inbound receipt. Init loads
 * the putaway records of the given task lines for the current Order. DetailTotalPutawayQty lazily
 * sums completed task quantities and keeps that sum until Reset clears it. UpdateReceipt refreshes
 * the receipt, derives its putaway status by comparing its putaway total with its expected total,
 * and then sets the current process step's status and dates from that status.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.State;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Redis;
using Panda.DynamicWebApi.Attributes;
using Quantum;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor
{
    public abstract class InboundPutawayDetailAbstractProcessor : InboundDetailAbstractProcessor
    {
        #region 属性

        public override int Step
        {
            get { return ReceiptStep.Putaway; }
        }

        public override string Description
        {
            get { return "上架".R(); }
        }

		/// <summary>
		/// 上架任务
		/// </summary>
		public List<putaway_task_detail> Data { get; protected set; }
		/// <summary>
		/// 上架任务执行记录
		/// </summary>
		public List<putaway_detail> PutawayDetails { get; protected set; }
		/// <summary>
		/// 上架任务id集合
		/// </summary>
		protected List<decimal> PTLineIds { get; set; }

        /// <summary>
        /// 操作明细已上架总数量
        /// </summary>
        public decimal DetailTotalPutawayQty
        {
            get
            {
                if (!detailTotalPutawayQty.HasValue && Order != null)
                {
                    // The sum is cached after the first query, and a receipt with no completed
                    // tasks gives 0. If Order is null and no value has been set, the nullable
                    // stays empty and reading Value throws InvalidOperationException.
                    detailTotalPutawayQty = _repo.GetQueryableByQuery<putaway_task_detail>(n =>
                        n.RECEIPT_ID == Order.RECEIPT_ID && n.PT_STATUS_SC == PutawayStatus.Complete).Sum(n => n.PUTAWAY_QTY) ?? 0;
                }
                return detailTotalPutawayQty.Value;
            }
            set
            {
                detailTotalPutawayQty = value;
            }
        }
        private decimal? detailTotalPutawayQty;

		#endregion 属性

		#region 构造

		/// <summary>
		/// 构造
		/// </summary>
		/// <param name="unity"></param>
		protected InboundPutawayDetailAbstractProcessor(IWmsWorkContext unity) : base(unity)
        {
            
        }

		#endregion 构造

		#region protected
		protected void Init(decimal[] ptLineIds)
		{
            PTLineIds = ptLineIds.ToList();
			// Needs Order to be set, and keeps only records of this receipt whose LINE_ID is among
			// the given ids.
			PutawayDetails = _repo.GetByQuery<putaway_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID && ptLineIds.Contains(n.LINE_ID));
		}
		protected override void Reset()
		{
			base.Reset();

			// Drops the cached total so the next read of DetailTotalPutawayQty queries the
			// repository again.
			detailTotalPutawayQty = null;
		}

		/// <summary>
		/// These empty overrides mean this step changes no detail info or detail status here.
		/// </summary>
		protected override void UpdateDetailInfo()
		{ 
        }
        protected override void UpdateDetailStatus( )
        { 
        }

		/// <summary>
		/// 更新单据所有信息
		/// </summary> 
		protected override void UpdateReceipt()
		{
			UpdateReceiptInfo();
			// UpdateOrderProcess recomputes this status from the same totals before using it.
			UpdateReceiptPTStatus();
			UpdateOrderStatus();
			UpdateOrderProcess();
            CommonMethod.AutoFillModelData(CurrentOrderProcess, _unity,
                true, true);
        } 
        /// <summary>
        /// 更新单据上架信息
        /// </summary>
        public void UpdateReceiptInfo(decimal totalPutawayQty)
		{
			// Example: a total of 10 and a quantity of 4 give 14 when IsForward is false and 6
			// when it is true.
			if (!IsForward)
			{
				Order.TOTAL_PUTAWAY_QTY += totalPutawayQty;
			}
			else
			{
				Order.TOTAL_PUTAWAY_QTY -= totalPutawayQty;
			}
		}

		/// <summary>
		/// 更新单据上架状态
		/// </summary>
		public void UpdateReceiptPTStatus()
		{
			Order.PT_STATUS_SC = GetPTStatus();
		}
		protected override void UpdateOrderStatus()
		{
		}

        /// <summary>The step status the receipt's putaway status gives (as UpdateOrderProcess sets it).</summary>
        protected override int GetProcessStatus()
        {
            // Any receipt status other than Processing or Complete maps to New.
            if (Order.PT_STATUS_SC == PutawayStatus.Processing) return ProcessStatus.Processing;
            return Order.PT_STATUS_SC == PutawayStatus.Complete ? ProcessStatus.Complete : ProcessStatus.New;
        }

		protected override void UpdateOrderProcess()
		{
            // This step does not use detail statuses, so null is passed.
            UpdateOrderProcess(null);
		}

        public override void UpdateOrderProcess(List<int> detailStatus)
        {
            // The step follows the receipt's putaway status, which follows its putaway total: a run that
            // updates the receipt once at its end (the order processor's UpdateOrderStatus) comes here alone.
            UpdateReceiptPTStatus();
            receipt_process_list process = CurrentOrderProcess;
            // GetPTStatus yields only Processing or Complete, so the else branch means the receipt
            // is fully put away. The step is then New when IsForward is true and Complete
            // otherwise.
            if (Order.PT_STATUS_SC == PutawayStatus.Processing)
            {
                process.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                process.PROCESS_STATUS = IsForward ? ProcessStatus.New : ProcessStatus.Complete;
            }
            UpdateProcessDate(process);
            OrderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

		private void UpdateProcessDate(receipt_process_list process)
		{
			// New clears both dates. Processing clears the end date and keeps any existing begin
			// date. Complete keeps or sets the begin date and stamps the end date with now. Any
			// other status leaves both dates unchanged.
			switch(process.PROCESS_STATUS)
			{
				case SCM.WMS7.DTO.Enum.ProcessStatus.New:
					process.EXECUTE_E_DATE = null;
					process.EXECUTE_B_DATE = null;
					break;
				case SCM.WMS7.DTO.Enum.ProcessStatus.Processing:
					process.EXECUTE_E_DATE = null;
					process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
					break;
				case SCM.WMS7.DTO.Enum.ProcessStatus.Complete:
					process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
					process.EXECUTE_E_DATE = DateTime.Now; ;
					break;
			}
            CommonMethod.AutoFillModelData(process, _unity, true, false);
        }

		#endregion protected

		#region 私有

		private int GetPTStatus()
		{
			// Example: with 100 expected, 99 put away gives Processing, while 100 or more gives
			// Complete. An expected total of 0 counts as Complete at once.
			if (Order.TOTAL_PUTAWAY_QTY >= Order.TOTAL_EXPECTED_QTY)
			{
				return PutawayStatus.Complete;
			}
			else
			{
				return PutawayStatus.Processing;
			}
		}
		#endregion 私有
	}
}
