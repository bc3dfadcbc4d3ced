/*
 * Turns a list of inventory rows into device task details, one per row, each sent back to its own
 * location. IsValid rejects anything that is not a non-empty List<vinventory>.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InBound
{
    public class InvLocTask : SendDeviceInteractiveTaskBase
    {
        public InvLocTask(IWmsWorkContext unity) : base(unity)
        {
        }



        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {

            var d = data as List<vinventory>;
            // TO_LOC repeats LOC, and TASK_QTY is fixed at 1 whatever the row holds. The target
            // lpn and target case are "N/A", and both UDF fields carry fixed text labels.
            var lst = d.Select(n => new device_interactive_task_detail
            {
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                TO_LOC = n.LOC,
                TO_LPN_ID = "N/A",
                TO_CASE_ID = "N/A",
                TASK_QTY = 1,
                DETAIL_ID = null,
                DETAIL_LINE_ID = null,
                DITD_UDF1 = "回库",
                DITD_UDF2 = "上架",
            }).ToList();
            return lst;
        }



        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            // An empty OrderInfo means no order id is attached.
            return new OrderInfo();
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var d = data as List<vinventory>;

            // GenerateDetails repeats this same cast but has no null check, so a wrong data type
            // only stays harmless if validation runs first.
            return d != null && d.Count > 0;
        }
    }
}
