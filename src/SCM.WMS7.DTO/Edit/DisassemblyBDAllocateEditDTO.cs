/*
 * Carries only the DISASSEMBLY_ID of the disassembly it refers to.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DisassemblyBDAllocateEditDTO
    {
        public string DISASSEMBLY_ID { get; set; }
    }
}
