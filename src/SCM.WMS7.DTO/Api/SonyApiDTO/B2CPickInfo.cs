namespace SCM.WMS7.DTO.Api.SonyApiDTO
{
    public class B2CPickInfo
    {
    }
}
