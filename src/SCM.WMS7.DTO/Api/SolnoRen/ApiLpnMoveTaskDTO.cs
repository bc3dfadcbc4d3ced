/*
 * Describes an LPN move task from LOC to TO_LOC for one owner's SKU, tagged with the order ID and
 * the order type it relates to.
 */
namespace SCM.WMS7.DTO.Api.SolnoRen
{
    public class ApiLpnMoveTaskDTO
    {
        public string LOC { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_LOC { get; set; }
    }
}
