namespace SCM.WMS7.DTO.Query
{
    public class AssemblyDetailQueryDTO
    {
        public decimal? ASSEMBLY_QTY { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
    }
}
