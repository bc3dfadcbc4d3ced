/*
 * Key-lot inventory figures per SKU: INV_QTY and HOLD_QTY read 0 when unset, and LOT_ATTR05 holds
 * one lot attribute.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AQ_VInvKeyLotQueryDTO
    {
        public decimal HOLD_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string SKU_ID { get; set; }
    }
}
