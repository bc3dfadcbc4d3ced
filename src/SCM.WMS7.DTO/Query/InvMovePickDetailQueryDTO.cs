namespace SCM.WMS7.DTO.Query
{
    public class InvMovePickDetailQueryDTO
    {
        public string LOC { get; set; }
        public LpnQueryDTO LPN_DTO { get; set; }
        public string LPN_ID { get; set; }
        public string MOVE_ID { get; set; }
        public decimal MOVE_QTY { get; set; }
        public string MOVE_STATUS_SC { get; set; }
        public string OWNER_CODE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_CODE { get; set; }
        public string SKU_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public LpnQueryDTO TO_LPN_DTO { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
