/*
 * A road order header: id, active flag as a string, and one free-text field.
 */
namespace SCM.WMS7.DTO.Query
{
    public class RoadOrderQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string ROAD_ORDER_ID { get; set; }
        public string ROAD_UDF1 { get; set; }
    }
}
