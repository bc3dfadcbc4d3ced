namespace SCM.WMS7.DTO.WebApi.Outbound
{
    public interface ICacheProvider
    {
    }
}
