using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as device task data: a count line: counted at its location (which decides the equipment).</summary>
    public partial class inv_count_detail : ITaskData
    {
        public string GetOrderId() => INVCOUNT_ID;

        public decimal? GetDetailLineId() => (decimal?)LINE_ID;

        public string GetOwnerId() => OWNER_ID;

        public string GetSkuId() => SKU_ID;

        public string GetLpnId() => LPN_ID;

        public string GetCaseId() => CASE_ID;

        public string GetLoc() => LOC;

        public string GetToLoc() => LOC;

        public string GetMatchEquipmentLoc() => LOC;

        public decimal GetTaskQty() => (decimal?)INV_QTY ?? 0;
    }
}
