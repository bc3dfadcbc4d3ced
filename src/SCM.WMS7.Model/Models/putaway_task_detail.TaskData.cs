using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as device task data: a putaway task line: from its receiving location to the putaway location (the destination decides the equipment).</summary>
    public partial class putaway_task_detail : ITaskData
    {
        public string GetOrderId() => RECEIPT_ID;

        public decimal? GetDetailLineId() => (decimal?)RECEIPT_LINE_ID;

        public string GetOwnerId() => OWNER_ID;

        public string GetSkuId() => SKU_ID;

        public string GetLpnId() => LPN_ID;

        public string GetCaseId() => CASE_ID;

        public string GetLoc() => LOC;

        public string GetToLoc() => TO_LOC;

        public string GetMatchEquipmentLoc() => TO_LOC;

        public decimal GetTaskQty() => (decimal?)PUTAWAY_QTY ?? 0;
    }
}
