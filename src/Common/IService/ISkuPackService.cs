namespace SCM.WMS7.Service.Common.IService
{
    public interface ISkuPackService
    {
    }
}
