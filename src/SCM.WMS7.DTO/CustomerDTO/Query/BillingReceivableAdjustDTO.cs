using SCM.WMS7.DTO.CustomerDTO.Query;
namespace SCM.WMS7.DTO.Edit
{
    public class BillingReceivableAdjustDTO
    {
        public string RECEIVABLE_ID { get; set; }
    }
}
