/*
 * Describes an area: id, name, type, one A_UDF1 field and an IS_ACTIVE flag held as a string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class AreaEditDTO
    {
        public string AREA_ID { get; set; }
        public string AREA_NAME { get; set; }
        public string AREA_TYPE { get; set; }
        public string A_UDF1 { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
