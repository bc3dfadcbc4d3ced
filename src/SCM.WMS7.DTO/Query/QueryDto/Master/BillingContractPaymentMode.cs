/*
 * Links a billing contract to a payment mode, by its id and name, for a client and warehouse, with
 * IO_TYPE, a GUID and the creator, all kept as text.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingContractPaymentMode
    {
        public string CONTRACT_ID { get; set; }
        public string PAYMENT_MODE { get; set; }
        public string CLIENT_ID { get; set; }
        public string CREATED_BY { get; set; }
        public string GUID { get; set; }
        public string IO_TYPE { get; set; }
        public string PAYMENT_MODE_ID { get; set; }
        public string PAYMENT_MODE_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
