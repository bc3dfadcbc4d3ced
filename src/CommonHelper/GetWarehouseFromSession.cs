namespace SCM.WMS7.Service.CommonHelper
{
    public class GetWarehouseFromSession
    {
    }
}
