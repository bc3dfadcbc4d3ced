/*
 * Gives an arrived SKU's id, name, pack id, pack levels and arrival quantity.
 */
namespace SCM.WMS7.DTO.Api
{
    public class EquipmentArrivalSkuDTO
    {
        public decimal ArrivalQty { get; set; }
        public string PackId { get; set; }
        public List<string> PackLevels { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
    }
}
