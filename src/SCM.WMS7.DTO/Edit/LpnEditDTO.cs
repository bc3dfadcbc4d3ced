namespace SCM.WMS7.DTO.Edit
{
    public class LpnEditDTO
    {
        public string GROSS_WGT { get; set; }
        public int HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public int LENGTH { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string LPN_UDF1 { get; set; }
        public string LPN_UDF2 { get; set; }
        public string PALLET_POSITION { get; set; }
        public string PRINT_RECORD { get; set; }
        public string STATUS { get; set; }
        public int VOLUME { get; set; }
        public int WIDTH { get; set; }
    }
}
