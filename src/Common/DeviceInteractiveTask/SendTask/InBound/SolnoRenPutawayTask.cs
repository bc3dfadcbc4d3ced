/*
 * Builds putaway device tasks only from a receipt master and a non-empty
 * List<putaway_task_detail>, with one detail per putaway line. Unlike PutawayTask, it keeps each
 * line's own source location and does no port lookup. UDF1 carries the line's operation device
 * type and UDF2 a fixed label.
 */
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InBound
{
    public class SolnoRenPutawayTask : SendDeviceInteractiveTaskBase
    {
        public SolnoRenPutawayTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var receiptMaster = master as receipt;
            var details = data as List<putaway_task_detail>;
            // Both GetOrderInfo and GenerateDetails read their casts without null checks and
            // depend on this test for the receipt and the non-empty list.
            return receiptMaster != null && details != null && details.Count > 0;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var receiptMaster = master as receipt;
            return new OrderInfo
            {
                OrderId = receiptMaster.RECEIPT_ID,
                ExternalOrderId = receiptMaster.EXTERNAL_RECEIPT_ID,
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var d = (data as List<putaway_task_detail>);

            // Null source location, lpn and case become empty strings, and a null PUTAWAY_QTY
            // becomes 0. Target values are copied as they are, nulls included.
            return d.Select(n => new device_interactive_task_detail
            {
                ORDER_ID = n.RECEIPT_ID,
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME,
                LOC = n.LOC ?? string.Empty,
                LPN_ID = n.LPN_ID ?? string.Empty,
                CASE_ID = n.CASE_ID ?? string.Empty,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID,
                TASK_QTY = n.PUTAWAY_QTY.GetValueOrDefault(),
                DETAIL_ID = n.FROM_GUID,
                DETAIL_LINE_ID = n.PT_LINE_ID,
                DITD_UDF1 = n.OPERATION_DEVICE_TYPE,
                DITD_UDF2 = "上架",
                ORDER_LINE_ID = n.RECEIPT_LINE_ID

            }).ToList();
        }
    }
}
