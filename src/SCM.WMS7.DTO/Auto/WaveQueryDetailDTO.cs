/*
 * One wave query detail: a SKU at a location and LPN, with PK_LOGICAL_LOC.
 */
namespace SCM.WMS7.DTO.Auto
{
    public class WaveQueryDetailDTO
    {
        public string PK_LOGICAL_LOC { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
