namespace SCM.WMS7.DTO.Api.SolnoRen
{
    public class ApiLpnMoveTaskDTO
    {
    }
}
