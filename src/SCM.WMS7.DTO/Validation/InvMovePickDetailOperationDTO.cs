namespace SCM.WMS7.DTO.Validation
{
    public class InvMovePickDetailOperationDTO
    {
    }
}
