/*
 * Confirms replenishment tasks reported by a device, and cancels them by deleting the
 * replenishment records. SetExecuteParam stores the device execution detail, and BeforeExec reads
 * it to produce the target location, LPN, case and, in quantity mode, the quantity.
 * GenerateProcessData chooses which replenishments have completed quantities and sums those
 * quantities into repQty, rejecting a zero total through CheckRepQty. Cancel joins the
 * replenishment ids with commas and passes them to InvInfoService in one call.
 */
using Dapper;
using Quantum.Framework;
using Quantum.FrameWork.Extend.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FrameWorkEnum;
using Quantum.FrameWorkCore.IntegrationEx.Msde;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.NetCoreReflection;
using Quantum.NetCoreReflection.Utility;
using SCM._3PL_SSO;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Core;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OMS;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// 补货任务确认处理器
    /// </summary>
    public partial class ReplenishmentConfirmProcessor : TaskDataProcessorBase
    {
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ReplenishmentConfirmProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.service = unity.Resolve<InvInfoService>();
        }
        private InvInfoService service;
        protected DeviceTaskDetailDTO ExecDetail;
        protected bool isByQtyExec;

        protected override void DoExecute(SCM.WMS7.Model.TaskData.ITaskData[] taskDatas)
        {
            Execute(taskDatas as replenishment[]);
        }

        protected override bool IsSupportExecuteByDetail
        {
            get
            {
                return true;
            }
        }
        
        public void SetExecuteParam(DeviceTaskDetailDTO ExecDetail)
        {
            this.ExecDetail = ExecDetail;
            // Quantity mode is on only when EXECUTE_QTY is positive; a zero or negative value
            // leaves BeforeExec reporting a quantity of 0.
            isByQtyExec = ExecDetail.EXECUTE_QTY > 0;
        }

        private void BeforeExec(out string toLoc, out string toLpnId, out string toCaseId, out decimal repQty)
        {
            // Every output defaults to null or 0, so callers get these values when no execution
            // detail was set.
            toLoc = null;
            toLpnId = null;
            toCaseId = null;
            repQty = 0;
            if (ExecDetail != null)
            {
                if (isByQtyExec)
                {
                    repQty = ExecDetail.EXECUTE_QTY;
                }
                if (!CommonMethod.CheckIsNull(ExecDetail.TO_LOC))
                {
                    toLoc = ExecDetail.TO_LOC;
                }
                if (!CommonMethod.CheckIsNull(ExecDetail.TO_LPN_ID))
                {
                    toLpnId = ExecDetail.TO_LPN_ID;
                }
                if (!CommonMethod.CheckIsNull(ExecDetail.TO_CASE_ID))
                {
                    toCaseId = ExecDetail.TO_CASE_ID;
                }
            }
        }

        /// <summary>
        /// 设置补货任务的处理数据，返回有完成数据的补货任务
        /// </summary>
        /// <param name="tasks">补货任务集合</param>
        /// <param name="repQty">录入更新数量(更新补货任务数量)</param>
        /// <returns>有完成数据的补货任务单据组</returns>
        private List<string> GenerateProcessData(List<replenishment> tasks, ref decimal repQty)
        {
            if (processData == null)
            {
                // Without processData every task's id is returned and repQty keeps the value the
                // caller passed in.
                return tasks.Select(n => n.REPLENISHMENT_ID).ToList();
            }
            // With processData, repQty is overwritten by the sum of all entries: values of 5 and 0
            // give 5, and only the ORDER_ID of the entry holding 5 is returned.
            repQty = processData.Values.Sum();
            // The first key is used only to supply the device task id for the error message.
            CheckRepQty(repQty, processData.Keys.First());
            return processData.Where(w => w.Value > 0).Select(n => n.Key.ORDER_ID).ToList();
        }

        private void CheckRepQty(decimal repQty, device_interactive_task_detail device_interactive_task_detail)
        {
            // Only an exact zero total is rejected, and the message names the device task id.
            if (repQty == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不能为0"), C.R("DEVICE_INTERACTIVE_TASK_ID"), device_interactive_task_detail.DEVICE_INTERACTIVE_TASK_ID, C.R("REPLENISHMENT_ID")));
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        public override void Cancel(SCM.WMS7.Model.TaskData.ITaskData[] taskDatas)
        {
            Cancel(taskDatas as replenishment[]);
        }

        private void Cancel(replenishment[] replenishments)
        {
            if (replenishments == null || replenishments.Length == 0)
            {
                return;
            }
            // One delete call covers the whole batch; ids R1 and R2 are sent as "R1,R2".
            service.DeleteReplenishment(string.Join(",", replenishments.Select(n => n.REPLENISHMENT_ID)));
        }
    }
}
