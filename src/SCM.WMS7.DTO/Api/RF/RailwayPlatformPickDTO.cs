namespace SCM.WMS7.DTO.Api.RF
{
    public class RailwayPlatformPickDTO
    {
    }
}
