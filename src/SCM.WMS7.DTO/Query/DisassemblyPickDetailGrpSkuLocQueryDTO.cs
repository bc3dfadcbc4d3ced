/*
 * Holds allocated and picked quantities for one disassembly, SKU and location group; IS_LOC is an
 * int.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyPickDetailGrpSkuLocQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public int IS_LOC { get; set; }
        public string LOC { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
