/*
 * Lists one equipment unit in an area with its type, status code and text, line id and LOT_ATTR07.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DBVEquipmentGrpAreaQueryDTO
    {
        public string AREA_ID { get; set; }
        public string EQIPMENT_STATUS { get; set; }
        public string EQIPMENT_STATUS_DESC { get; set; }
        public string EQIPMENT_TYPE { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR07 { get; set; }
    }
}
