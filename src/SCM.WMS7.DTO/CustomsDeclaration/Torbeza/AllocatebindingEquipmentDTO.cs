/*
 * Binds an equipment number to an LPN and a shipping order, all held as strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Torbeza
{
    public class AllocatebindingEquipmentDTO
    {
        public string EQUIPMENT_NO { get; set; }
        public string LPN_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
