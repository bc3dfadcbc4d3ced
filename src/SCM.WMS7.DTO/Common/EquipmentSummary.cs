/*
 * Holds four receipt, equipment and dispatch counts, all typed as strings rather than numbers.
 */
namespace SCM.WMS7.DTO.Common
{
    public class EquipmentSummary
    {
        public string ALL_RECEIPT_COUNT { get; set; }
        public string NOW_ALL_EQUIPMENT_COUNT { get; set; }
        public string NOW_ALREADY_DISPATCH { get; set; }
        public string NOW_NOT_DISPATCH { get; set; }
    }
}
