/*
 * Wraps a single PAYMENT_MODE_ID string as the payment-mode query filter.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BillingContractPaymentModeWithPaymentQueryDTO
    {
        public string PAYMENT_MODE_ID { get; set; }
    }
}
