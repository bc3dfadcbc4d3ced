namespace SCM.WMS7.DTO.Query
{
    public class DisassemblyOrderQueryDTO
    {
        public string DISASSEMBLY_ID { get; set; }
        public decimal? DISASSEMBLY_QTY { get; set; }
        public int DISASSEMBLY_STATUS { get; set; }
        public string SKU_ID { get; set; }
    }
}
