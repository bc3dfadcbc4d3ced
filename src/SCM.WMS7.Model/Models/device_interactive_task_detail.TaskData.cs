using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as device task data: a device task line, from its location to its destination (the source decides the equipment).</summary>
    public partial class device_interactive_task_detail : ITaskData
    {
        public string GetOrderId() => ORDER_ID;

        public decimal? GetDetailLineId() => (decimal?)DETAIL_LINE_ID;

        public string GetOwnerId() => OWNER_ID;

        public string GetSkuId() => SKU_ID;

        public string GetLpnId() => LPN_ID;

        public string GetCaseId() => CASE_ID;

        public string GetLoc() => LOC;

        public string GetToLoc() => TO_LOC;

        public string GetMatchEquipmentLoc() => LOC;

        public decimal GetTaskQty() => (decimal?)TASK_QTY ?? 0;
    }
}
