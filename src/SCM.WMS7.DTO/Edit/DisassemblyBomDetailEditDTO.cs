namespace SCM.WMS7.DTO.Edit
{
    public class DisassemblyBomDetailEditDTO
    {
    }
}
