namespace SCM.WMS7.DTO.Api.Zalteza
{
    public class UpdateTransportInfoDTO
    {
    }
}
