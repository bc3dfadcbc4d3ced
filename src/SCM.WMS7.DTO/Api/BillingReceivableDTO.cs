namespace SCM.WMS7.DTO.Api
{
    public class BillingReceivableDTO
    {
        public string DetailList { get; set; }
        public string DomainName { get; set; }
        public string ReceivableFrom { get; set; }
        public string StatusList { get; set; }
        public string WhId { get; set; }
        public string WhName { get; set; }
    }
}
