/*
 * Names one assembly line by ASSEMBLY_ID and a non-nullable LINE_ID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class AssemblyBDAllocateEditDTO
    {
        public string ASSEMBLY_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
