namespace SCM.WMS7.DTO.Api
{
    public class BillingReceivableDTO
    {
        public List<BillingReceivableDetailDTO> DetailList { get; set; }
        public string DomainName { get; set; }
        public string ReceivableFrom { get; set; }
        public List<BillingReceivableStatusDTO> StatusList { get; set; }
        public string WhId { get; set; }
        public string WhName { get; set; }
    }
}
