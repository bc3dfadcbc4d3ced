/*
 * Builds user-defined device tasks from a DeviceTaskDTO master and a list of DeviceTaskDetailDTO
 * rows. Push and issued mode codes are checked against their enums and default to Standard. The
 * execute mode is always Standard, so two such tasks meet the Standard merge rule in the base
 * class. Detail rows get a default quantity of 1 and their null or empty values replaced before
 * they are returned.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Udf
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Request;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask.Column;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
    using SCM.WMS7.Service.Common.Processor.TaskFitThresholdProcessor;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Tools;

    public class UdfTask : SendDeviceInteractiveTaskBase
    {
        public UdfTask(Quantum.Framework.IWmsWorkContext unity)
            : base(unity)
        {
        }

        /// <summary>
        /// Relies on master being a DeviceTaskDTO, which IsValid checks. Both mode checks run
        /// before the task is changed, so an unknown code throws with the task untouched. PRIORITY
        /// is set only when supplied. The final Extend copies the DTO's remaining values with no
        /// prefix.
        /// </summary>
        protected override void FillTask<TMaster>(TMaster master, device_interactive_task task)
        {
            DeviceTaskDTO dto = master as DeviceTaskDTO;
            this.CheckTaskPushMode(dto);
            this.CheckTaskIssuedMode(dto);
            task.TASK_PUSH_MODE = string.IsNullOrEmpty(dto.TASK_PUSH_MODE) ? SCM.WMS7.DTO.Enum.TaskPushMode.Standard.OrdinalCode() : dto.TASK_PUSH_MODE;
            task.TASK_ISSUED_MODE = string.IsNullOrEmpty(dto.TASK_ISSUED_MODE) ? SCM.WMS7.DTO.Enum.TaskIssuedMode.Standard.OrdinalCode() : dto.TASK_ISSUED_MODE;
            task.TASK_EXECUTE_MODE = TaskExecuteMode.Standard.OrdinalCode();
            if (dto.PRIORITY.HasValue)
            {
                task.PRIORITY = dto.PRIORITY.Value;
            }

            AutoMapper.Extend(task, dto, string.Empty);
        }

        /// <summary>
        /// An empty code passes here and is later replaced by Standard; a non-empty code not
        /// defined in TaskPushMode throws a BusinessException with a localized message.
        /// </summary>
        private void CheckTaskPushMode(DeviceTaskDTO order)
        {
            if (!string.IsNullOrEmpty(order.TASK_PUSH_MODE) && !order.TASK_PUSH_MODE.IsDefinedCode<SCM.WMS7.DTO.Enum.TaskPushMode>())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在"), C.R("TASK_PUSH_MODE"), order.TASK_PUSH_MODE));
            }
        }

        /// <summary>
        /// Same rule as the push mode, checked against TaskIssuedMode.
        /// </summary>
        private void CheckTaskIssuedMode(DeviceTaskDTO order)
        {
            if (!string.IsNullOrEmpty(order.TASK_ISSUED_MODE) && !order.TASK_ISSUED_MODE.IsDefinedCode<TaskIssuedMode>())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在"), C.R("TASK_ISSUED_MODE"), order.TASK_ISSUED_MODE));
            }
        }

        /// <summary>
        /// 当前操作数据有效性键，根据不同类型实现
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            // An empty detail list makes the data invalid, as does any other master or data type.
            return master is DeviceTaskDTO && data is List<DeviceTaskDetailDTO> datas && datas.Count > 0;
        }

        /// <summary>
        /// Only the two order identifiers are filled; the wave and port fields stay null.
        /// </summary>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            DeviceTaskDTO dto = master as DeviceTaskDTO;
            return new OrderInfo
            {
                OrderId = dto.ORDER_ID,
                ExternalOrderId = dto.EXTERNAL_ORDER_ID,
            };
        }

        /// <summary>
        /// A missing TASK_QTY is set to 1 on the input DTO itself before mapping, so the caller's
        /// rows are changed too. ResetRecordInfo runs on each mapped row.
        /// </summary>
        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            return (data as List<DeviceTaskDetailDTO>).Select(n =>
            {
                // 订单默认设置为1
                int defaultTaskQty = 1;
                if (!n.TASK_QTY.HasValue)
                {
                    n.TASK_QTY = defaultTaskQty;
                }

                device_interactive_task_detail result = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<DeviceTaskDetailDTO, device_interactive_task_detail>(n);
                result.ResetRecordInfo();

                // 替换空值
                if (result.OWNER_ID == null)
                {
                    result.OWNER_ID = string.Empty;
                }

                if (result.SKU_ID == null)
                {
                    result.SKU_ID = string.Empty;
                }

                if (result.SKU_NAME == null)
                {
                    result.SKU_NAME = string.Empty;
                }

                // LPN、CASE、TO_LPN、TO_CASE 可空
                if (string.IsNullOrEmpty(result.LPN_ID))
                {
                    result.LPN_ID = DataNull.TheNull;
                }

                if (string.IsNullOrEmpty(result.CASE_ID))
                {
                    result.CASE_ID = DataNull.TheNull;
                }

                if (string.IsNullOrEmpty(result.TO_LPN_ID))
                {
                    result.TO_LPN_ID = result.LPN_ID;
                }

                if (string.IsNullOrEmpty(result.TO_CASE_ID))
                {
                    result.TO_CASE_ID = result.CASE_ID;
                }

                return result;
            }).ToList();
        }

        protected override bool HasLpnTaskType()
        {
            return true;
        }

        protected override DeviceDetailTaskType GetLpnTaskType()
        {
            return DeviceDetailTaskType.OnlyOne;
        }
    }
}
