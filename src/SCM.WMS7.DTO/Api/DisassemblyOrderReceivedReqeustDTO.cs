/*
 * Carries one disassembly receipt: SKU, case, location, LPN and a non-nullable quantity.
 */
namespace SCM.WMS7.DTO.Api
{
    public class DisassemblyOrderReceivedReqeustDTO
    {
        public string CASE_ID { get; set; }
        public decimal DISASSEMBLY_QTY { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
