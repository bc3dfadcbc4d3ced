namespace SCM.WMS7.DTO.Edit
{
    public class LpnEditDTO
    {
        public decimal GROSS_WGT { get; set; }
        public decimal HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LENGTH { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string LPN_UDF1 { get; set; }
        public string LPN_UDF2 { get; set; }
        public string PALLET_POSITION { get; set; }
        public string PRINT_RECORD { get; set; }
        public string STATUS { get; set; }
        public decimal VOLUME { get; set; }
        public decimal WIDTH { get; set; }
    }
}
