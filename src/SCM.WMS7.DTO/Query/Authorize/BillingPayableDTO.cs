namespace SCM.WMS7.DTO.Query.Authorize
{
    public class BillingPayableDTO
    {
        public string DetailList { get; set; }
        public string DomainName { get; set; }
        public string PayableFrom { get; set; }
        public string StatusList { get; set; }
        public string WhId { get; set; }
        public string WhName { get; set; }
    }
}
