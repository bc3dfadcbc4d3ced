namespace SCM.WMS7.DTO.Edit
{
    public class DisassemblyPickDetailEditDTO
    {
        public string DISASSEMBLY_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
