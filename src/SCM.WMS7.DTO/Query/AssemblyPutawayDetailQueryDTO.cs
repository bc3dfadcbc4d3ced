namespace SCM.WMS7.DTO.Query
{
    public class AssemblyPutawayDetailQueryDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
