/*
 * Describes one empty container move: its barcode, warehouse, zone, and start and end locations.
 */
namespace SCM.WMS7.DTO.Query
{
    public class EmptyContainerDTO
    {
        public string BarCode { get; set; }
        public string EndLoc { get; set; }
        public string IId { get; set; }
        public string StarLoc { get; set; }
        public string WHID { get; set; }
        public string ZoneId { get; set; }
    }
}
