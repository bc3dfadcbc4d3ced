/*
 * Area id with a nullable AREA_GAIN_SEQ value.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AreaAuthorzationQueryDTO
    {
        public string AREA_ID { get; set; }
        public decimal? AREA_GAIN_SEQ { get; set; }
    }
}
