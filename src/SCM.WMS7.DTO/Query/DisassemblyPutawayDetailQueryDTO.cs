namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyPutawayDetailQueryDTO
    {
        public string DISASSEMBLY_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
