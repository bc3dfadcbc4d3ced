/*
 * A public class with no members; its instances carry no data.
 */
namespace SCM.WMS7.Proxy.ApiClientEx
{
    public class DTO_PAGE_ACTION
    {
    }
}
