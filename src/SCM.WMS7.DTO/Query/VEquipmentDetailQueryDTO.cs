/*
 * Pairs an LPN ID with an LpnQueryDTO, which starts null.
 */
namespace SCM.WMS7.DTO.Query
{
    public class VEquipmentDetailQueryDTO
    {
        public string LPN_ID { get; set; }
        public LpnQueryDTO LPN_DTO { get; set; }
    }
}
