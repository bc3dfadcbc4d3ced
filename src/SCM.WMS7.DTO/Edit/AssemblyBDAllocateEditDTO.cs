namespace SCM.WMS7.DTO.Edit
{
    public class AssemblyBDAllocateEditDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public string LINE_ID { get; set; }
    }
}
