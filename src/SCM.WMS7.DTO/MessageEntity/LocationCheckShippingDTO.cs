/*
 * Pairs a location with an LPN count for that location.
 */
namespace SCM.WMS7.DTO.MessageEntity
{
    public class LocationCheckShippingDTO
    {
        public string LOC { get; set; }
        public int LPN_COUNT { get; set; }
    }
}
