// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Query
{
    public class GPSEquipmentQueryDTO
    {
        public string IS_BIND_WH { get; set; }
        public string GPS_NAME { get; set; }
        public string GPS_ID { get; set; }
    }
}
