/*
 * Holds one line's text keys and a nullable Qty, which stays null rather than zero when unset.
 */
namespace SCM.WMS7.DTO.Api.PELRIREL
{
    public class CYInvDetail
    {
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public decimal? Qty { get; set; }
        public string SKU_ID { get; set; }
    }
}
