using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The row as device task data: a move line: from its location to the move destination (the source decides the equipment).</summary>
    public partial class inv_move_pick_detail : ITaskData
    {
        public string GetOrderId() => MOVE_ID;

        public decimal? GetDetailLineId() => (decimal?)LINE_ID;

        public string GetOwnerId() => OWNER_ID;

        public string GetSkuId() => SKU_ID;

        public string GetLpnId() => LPN_ID;

        public string GetCaseId() => CASE_ID;

        public string GetLoc() => LOC;

        public string GetToLoc() => TO_LOC;

        public string GetMatchEquipmentLoc() => LOC;

        public decimal GetTaskQty() => (decimal?)MOVE_QTY ?? 0;
    }
}
