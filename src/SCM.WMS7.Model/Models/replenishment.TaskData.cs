using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as device task data: a replenishment: from the storage location to the pick location (the source decides the equipment).</summary>
    public partial class replenishment : ITaskData
    {
        public string GetOrderId() => REPLENISHMENT_ID;

        public decimal? GetDetailLineId() => (decimal?)ORDER_LINE_ID;

        public string GetOwnerId() => OWNER_ID;

        public string GetSkuId() => SKU_ID;

        public string GetLpnId() => FROM_LPN_ID;

        public string GetCaseId() => FROM_CASE_ID;

        public string GetLoc() => FROM_LOC;

        public string GetToLoc() => TO_LOC;

        public string GetMatchEquipmentLoc() => FROM_LOC;

        public decimal GetTaskQty() => (decimal?)REP_QTY ?? 0;
    }
}
