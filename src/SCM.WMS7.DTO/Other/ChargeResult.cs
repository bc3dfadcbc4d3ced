/*
 * Carries a charge outcome: error text, log text, payment mode, and a total that stays null unless
 * set.
 */
namespace SCM.WMS7.DTO.Other
{
    public class ChargeResult
    {
        public string ErrorMsg { get; set; }
        public string InvOtransfer { get; set; }
        public string LogContent { get; set; }
        public string PaymentMode { get; set; }
        public decimal? TotalCharge { get; set; }
    }
}
