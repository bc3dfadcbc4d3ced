// Stand-in for another system of the suite (SCM.TMS7.DTO.Api), which can't be had: declared from its uses in src/.
namespace SCM.TMS7.DTO.Api
{
    public class OrderEquipmentTypeApiDTO
    {
        public string DRIVER_NAME { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public string EQUIPMENT_TYPE_ID { get; set; }
        public string TEL { get; set; }
    }
}
