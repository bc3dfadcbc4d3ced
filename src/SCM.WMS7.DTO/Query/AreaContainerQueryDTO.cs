/*
 * Container setup per area and customer: id, type, active flag and a nullable volume limit.
 * CONTAINER_V_L_COEFFICIENT is held as a string, so arithmetic must parse it first.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AreaContainerQueryDTO
    {
        public string AREA { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public decimal? CONTAINER_VOLUME_LIMIT { get; set; }
        public string CONTAINER_V_L_COEFFICIENT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
