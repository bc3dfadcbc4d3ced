/*
 * Holds one cost line: charge type, price, quantity, system flag, and tax category with its
 * description. BILLING_QTY reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CostInfoQueryDTO
    {
        public string CHARGE_TYPE_SC { get; set; }
        public decimal? BILLING_PRICE { get; set; }
        public decimal BILLING_QTY { get; set; }
        public string IS_SYS { get; set; }
        public string TAX_CATEGORY { get; set; }
        public string TAX_CATEGORY_DESCR { get; set; }
    }
}
