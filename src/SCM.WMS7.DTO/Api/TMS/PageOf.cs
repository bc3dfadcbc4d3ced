namespace SCM.WMS7.DTO.Api.TMS
{
    public class PageOf<T>
    {
    }
}
