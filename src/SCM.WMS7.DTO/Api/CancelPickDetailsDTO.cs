/*
 * Carries one pick's picked quantity and its target case, location and LPN as plain values.
 */
namespace SCM.WMS7.DTO.Api
{
    public class CancelPickDetailsDTO
    {
        public decimal PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
