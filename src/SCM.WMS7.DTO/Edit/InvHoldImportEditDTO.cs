namespace SCM.WMS7.DTO.Edit
{
    public class InvHoldImportEditDTO
    {
        public string OWNER_ID { get; set; }
        public decimal? HOLD_QTY { get; set; }
        public string HOLD_REASON_SC { get; set; }
        public string HOLD_REASON_DESCR { get; set; }
        public string HOLD_REMARK { get; set; }
        public string HOLD_UDF1 { get; set; }
        public string HOLD_UDF2 { get; set; }
        public string HOLD_UDF3 { get; set; }
        public string HOLD_UDF4 { get; set; }
        public string HOLD_UDF5 { get; set; }
        public string HOLD_UDF6 { get; set; }
        public string HOLD_UDF7 { get; set; }
        public string HOLD_UDF8 { get; set; }
        public string HOLD_UDF9 { get; set; }
        public string HOLD_UDF10 { get; set; }
    }
}
