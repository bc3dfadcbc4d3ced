namespace SCM.WMS7.DTO.Api.Request
{
    public class TRInvMoveRequestDTO
    {
    }
}
