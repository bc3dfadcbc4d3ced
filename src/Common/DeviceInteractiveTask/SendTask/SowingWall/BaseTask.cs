/*
 * Maps a DeviceTaskDTO and its non-empty List<DeviceTaskDetailDTO> into device task data through
 * AutoMapper, with one detail per DTO line. The order info holds the order and external ids.
 * Unlike the shipping container base, this class is not abstract.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.SowingWall
{
    public class BaseTask : SendDeviceInteractiveTaskBase
    {
        public BaseTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var details = data as List<DeviceTaskDetailDTO>;

            return details.Select(detailDTO =>
            {
                // A missing TASK_QTY is written back to the caller's DTO as 1 before mapping, so
                // the input list changes as a side effect.
                var taskQty = 1;
                if (!detailDTO.TASK_QTY.HasValue)
                {
                    detailDTO.TASK_QTY = taskQty;
                }

                var detail = AutoMapperTool.Map<DeviceTaskDetailDTO, device_interactive_task_detail>(detailDTO);
                detail.ResetRecordInfo();

                detail.OWNER_ID ??= string.Empty;
                detail.SKU_ID ??= string.Empty;
                detail.SKU_NAME ??= string.Empty;

                if (string.IsNullOrWhiteSpace(detail.LPN_ID)) { detail.LPN_ID = DataNull.TheNull; }
                if (string.IsNullOrWhiteSpace(detail.CASE_ID)) { detail.CASE_ID = DataNull.TheNull; }
                // These checks run after the source ids were normalized. A line with a blank LPN
                // and a blank target LPN gets DataNull.TheNull in both, while a line with LPN P1
                // and no target gets P1 as its target.
                if (string.IsNullOrWhiteSpace(detail.TO_LPN_ID)) { detail.TO_LPN_ID = detail.LPN_ID; }
                if (string.IsNullOrWhiteSpace(detail.TO_CASE_ID)) { detail.TO_CASE_ID = detail.CASE_ID; }

                return detail;
            }).ToList();
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var deviceTask = master as DeviceTaskDTO;

            // The ! operator only silences the nullable warning. A master that is not a
            // DeviceTaskDTO still throws NullReferenceException here.
            return new OrderInfo
            {
                OrderId = deviceTask!.ORDER_ID,
                ExternalOrderId = deviceTask.EXTERNAL_ORDER_ID
            };
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var deviceTask = master as DeviceTaskDTO;
            var details = data as List<DeviceTaskDetailDTO>;

            return deviceTask != default && details is { Count: > 0 };
        }
    }
}
