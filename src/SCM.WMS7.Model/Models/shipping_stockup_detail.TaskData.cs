using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as device task data: a stock-up line: taken at its location (which decides the equipment).</summary>
    public partial class shipping_stockup_detail : ITaskData
    {
        public string GetOrderId() => SHIPPING_ORDER_ID;

        public decimal? GetDetailLineId() => (decimal?)ORDER_LINE_ID;

        public string GetOwnerId() => OWNER_ID;

        public string GetSkuId() => SKU_ID;

        public string GetLpnId() => LPN_ID;

        public string GetCaseId() => CASE_ID;

        public string GetLoc() => LOC;

        public string GetToLoc() => LOC;

        public string GetMatchEquipmentLoc() => LOC;

        public decimal GetTaskQty() => (decimal?)STOCKUP_QTY ?? 0;
    }
}
