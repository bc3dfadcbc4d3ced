namespace SCM.WMS7.Service.Outbound.IService
{
    public interface IShippingGroupSupportService
    {
    }
}
