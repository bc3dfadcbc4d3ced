namespace SCM.Contract.WMS7.IService.Info.Outbounds
{
    public interface ILoadOrderService
    {
    }
}
