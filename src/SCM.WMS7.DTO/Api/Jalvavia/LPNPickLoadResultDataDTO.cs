/*
 * Per customer and load, a nullable LPN quantity and a nullable total load quantity.
 */
namespace SCM.WMS7.DTO.Api.Jalvavia
{
    public class LPNPickLoadResultDataDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string LOAD_ID { get; set; }
        public decimal? LPN_QTY { get; set; }
        public decimal? TOTAL_LOAD_QTY { get; set; }
    }
}
