/*
 * Base for header-level inbound steps that use no detail processor. The header status is set to
 * the step value itself, and the step's process row becomes Processing or Complete according to
 * the subclass's IsInCompleted. Order-info updates merge any UDF values from the options into the
 * cached UDF row.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Manager;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.CloudFramework;
using SCM.CloudFramework.ENUM;
using SCM.CloudFramework.Extensions;
using SCM.CoreFramwork.Common;
using SCM.CoreFramwork.DelayEx;
using SCM.CoreFramwork.Extensions;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using System;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 入库单单头基类:有退出及退回操作
    /// </summary>
    public abstract class InboundFlowDirectionAbstratorProcessor : InboundFlowAbstratorProcessor
    {

        protected InboundFlowDirectionAbstratorProcessor(IWmsWorkContext unity) : base(unity)
        {
            // Header-level steps work on no detail lines, so the empty-details check is turned
            // off.
            isCheckProcessDetails = false;
        }

        protected override InboundDetailAbstractProcessor ResolveDetailProcess()
        {
            // Without a detail processor, SetIsAutoCommit only stores the flag, and the
            // detail-based status methods are overridden below.
            return null;
        }

        protected override int? GetShippingOrderStatus()
        {
            // The header status is the step value. Example: Step 40 sets RECEIPT_STATUS_SC to 40
            // through UpdateOrderStatus.
            return this.Step;
        }

        /// <summary>
        /// 未完成状态
        /// </summary>
        protected abstract bool IsInCompleted
        {
            get;
        }

        /// <summary>
        /// 更新入库单单头的进程
        /// </summary>
        protected override void UpdateOrderProcess()
        {
            receipt_process_list process = GetStepProcess();
            // A receipt without a row for this step keeps its process rows unchanged.
            if (process == null)
            {
                return;
            }
            // Only Processing or Complete are assigned here, so the New case is never reached from
            // this method.
            process.PROCESS_STATUS = IsInCompleted ? ProcessStatus.Processing : ProcessStatus.Complete;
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

                default:
                    break;
            }
        }

        /// <summary>
        /// 获取当于的进度
        /// </summary>
        /// <returns></returns>
        protected virtual receipt_process_list GetStepProcess()
        {
            // Overridable so a subclass can mark a different process row than the one for Step.
            return this.aipq.GetProcess(this.Step);
        }

        protected override void UpdateOrderInfo()
        {
            // Option UDF values are merged into the cached UDF row through Extend with the "R_"
            // prefix, and the row is then passed to AutoFillModelData.
            if (Options?.Udf != null)
            {
                var udf = aipq.GetUdf();
                udf.Extend(Options.Udf, "R_");
                new BaseService().AutoFillModelData(udf);
            }
        }
    }
}
