namespace SCM.WMS7.DTO.Edit
{
    public class AssemblyDetailEditDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
