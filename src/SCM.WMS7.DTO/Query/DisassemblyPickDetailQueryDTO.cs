/*
 * Holds one disassembly pick line with its lot, its quantities and the target location, LPN and
 * case.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyPickDetailQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? DISASSEMBLED_QTY { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string DISASSEMBLY_PICK_ID { get; set; }
        public decimal? HAVDOVER_QTY { get; set; }
        /// <summary>
        /// LINE_ID is a plain decimal that reads 0 when unset; every quantity here is nullable.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOT { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
