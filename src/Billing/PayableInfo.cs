/*
 * Groups a billing payable header with its detail lines and its billing_invoice_status rows.
 */
namespace SCM.WMS7.Service.Billing
{
    public class PayableInfo
    {
        public List<billing_payable_detail> Details { get; set; }
        public billing_payable Payable { get; set; }
        public List<billing_invoice_status> Status { get; set; }
    }
}
