namespace SCM.WMS7.DTO.Edit
{
    public class BillingPayableDetailEditDTO
    {
        public string CHARGE_TYPE_SC { get; set; }
        public string IS_SYS { get; set; }
        public decimal? PAYABLE_CHARGE { get; set; }
        public string PAYABLE_DREMARK { get; set; }
        public string PAYABLE_DUDF1 { get; set; }
        public string PAYABLE_DUDF2 { get; set; }
        public string PAYABLE_DUDF3 { get; set; }
        public string PAYABLE_DUDF4 { get; set; }
        public string PAYABLE_DUDF5 { get; set; }
    }
}
