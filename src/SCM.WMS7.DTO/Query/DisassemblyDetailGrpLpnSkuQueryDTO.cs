/*
 * Groups disassembly detail by order, LPN and SKU, held as three strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyDetailGrpLpnSkuQueryDTO
    {
        public string DISASSEMBLY_ID { get; set; }
        public string LPN_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
