/*
 * Pairs an LPN id with an LpnQueryDTO that stays null until assigned, so readers must check
 * LPN_DTO before using it.
 */
namespace SCM.WMS7.DTO.Query
{
    public class VReceiptEquipmentQueryDTO
    {
        public string LPN_ID { get; set; }
        public LpnQueryDTO LPN_DTO { get; set; }
    }
}
