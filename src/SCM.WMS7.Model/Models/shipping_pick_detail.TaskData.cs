using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as device task data: a pick line: from the allocated location to the pick destination (the pick location decides the equipment).</summary>
    public partial class shipping_pick_detail : ITaskData
    {
        public string GetOrderId() => SHIPPING_ORDER_ID;

        public decimal? GetDetailLineId() => (decimal?)ORDER_LINE_ID;

        public string GetOwnerId() => OWNER_ID;

        public string GetSkuId() => SKU_ID;

        public string GetLpnId() => LPN_ID;

        public string GetCaseId() => CASE_ID;

        public string GetLoc() => LOC;

        public string GetToLoc() => TO_LOC;

        public string GetMatchEquipmentLoc() => LOC;

        public decimal GetTaskQty() => (decimal?)ALLOCATED_QTY ?? 0;
    }
}
