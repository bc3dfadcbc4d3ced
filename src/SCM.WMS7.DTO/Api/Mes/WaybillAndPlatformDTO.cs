namespace SCM.WMS7.DTO.Api.Mes
{
    public class WaybillAndPlatformDTO
    {
    }
}
