/*
 * Cancels an outbound WCS task. It closes every loaded task detail and removes the allocation of
 * the pick details those task details point to. SetExceptionType must be called before Exceute, or
 * Process throws. GetOrderLineQtyMap reports the orders and lines those picks touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WCSProcessor
{
    public partial class WCSOutCancelProcessor : WCSAbstratorProcessor
    {
        private string exceptionType;

        private List<shipping_pick_detail> pickDetails;

        public WCSOutCancelProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public void SetExceptionType(string type)
        {
            this.exceptionType = type;
        }

        /// <summary>
        /// Loaded once, on first read, as the pick details whose PICK_ID matches a task detail's
        /// DETAIL_ID. Later changes to TaskDetails do not reload it.
        /// </summary>
        private List<shipping_pick_detail> PickDetails
        {
            get
            {
                if (pickDetails == null)
                {
                    var pickIds = TaskDetails.Select(x => x.DETAIL_ID).ToList();
                    pickDetails = this.repo.GetByQuery<shipping_pick_detail>(x => pickIds.Contains(x.PICK_ID), true, false);
                }

                return pickDetails;
            }
        }

        /// <summary>
        /// 获取出库任务影响的订单及订单行
        /// </summary>
        public Dictionary<string, Dictionary<decimal, decimal?>> GetOrderLineQtyMap()
        {
            var result = PickDetails.GroupBy(x => x.SHIPPING_ORDER_ID).ToDictionary(x => x.Key, x => x.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key.Value, n => n.Sum(m => m.ALLOCATED_QTY)));

            return result;
        }

        protected override void Process()
        {
            // The type check runs first, so a missing exception type throws before any task status
            // or allocation is touched.
            CheckExceptionTypeExist();

            FailTask();
            MaintainLoc();
            CancelAllocate();
        }

        private void FailTask()
        {
            TaskDetails.ForEach(x =>
            {
                // Every loaded detail gets the same status, whichever of them actually failed.
                x.EXECUTE_STATUS = DeviceExcuteStatus.已关闭.Ordinal();
            });
        }


        /// <summary>
        /// 取消出库任务的拣货明细的分配（随本处理器的工作单元提交）
        /// </summary>
        private void CancelAllocate()
        {
            var allocationProcessor = this.unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>();
            allocationProcessor.DisabledAutoCommit();
            allocationProcessor.RemoveAllocated(PickDetails.Select(x => x.PICK_ID).ToList());
        }

        #region 验证
        private void CheckExceptionTypeExist()
        {
            if (string.IsNullOrEmpty(exceptionType))
            {
                throw new BusinessException(C.R("异常类型不能为空"));
            }
        }
        #endregion
    }
}
