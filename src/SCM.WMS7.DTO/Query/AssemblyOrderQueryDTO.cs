namespace SCM.WMS7.DTO.Query
{
    public class AssemblyOrderQueryDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public int ASSEMBLY_STATUS { get; set; }
        public string SKU_ID { get; set; }
    }
}
