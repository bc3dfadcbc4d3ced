/*
 * Carries one owner's SKU at a location, with a nullable INV_QTY, for an inventory move request.
 */
namespace SCM.WMS7.DTO.Api.SolnoRen
{
    public class ApiCreateInvMoveFullLocDTONew
    {
        public decimal? INV_QTY { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
