namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    public class AssemblyGenerateReceiptDetail
    {
        public string AssemblyDetail { get; set; }
        public string AssemblyPickDetails { get; set; }
        public string AssemblySerialDetails { get; set; }
        public decimal LineId { get; set; }
    }
}
