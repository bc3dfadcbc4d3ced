namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyDetailQueryDTO
    {
        public decimal? DISASSEMBLY_QTY { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
    }
}
