/*
 * Holds one rented location line: rent id, location, quantity, unit price and amount, charge type
 * and code, with active and by-rate string flags.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BillingRentDetailQueryDTO
    {
        public string CHARGE_TYPE_SC { get; set; }
        public string CODE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_BYRATE { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal RENT_AMOUNT { get; set; }
        public string RENT_ID { get; set; }
        public string RENT_LOCATION { get; set; }
        public decimal RENT_QTY { get; set; }
        public decimal UNIT_PRICE { get; set; }
        public string WH_ID { get; set; }
    }
}
