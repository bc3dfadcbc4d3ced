namespace SCM.WMS7.DTO.Edit
{
    public class DisassemblyDetailEditDTO
    {
        public string DISASSEMBLY_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
