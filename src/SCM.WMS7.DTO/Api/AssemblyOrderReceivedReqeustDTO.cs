/*
 * One received line of an assembly order: quantity, case, location, lot and LPN, plus an IS_FULL
 * flag that reads false until set.
 */
namespace SCM.WMS7.DTO.Api
{
    public class AssemblyOrderReceivedReqeustDTO
    {
        public decimal ASSEMBLY_QTY { get; set; }
        public string CASE_ID { get; set; }
        public bool IS_FULL { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
    }
}
