/*
 * Holds an LPN's owner with its stock and available quantities, both nullable.
 */
namespace SCM.WMS7.DTO.Query
{
    public class EmptyInvLpnQueryDTO
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
