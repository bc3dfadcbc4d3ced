namespace FENLARIA.WMS7.Service.IService
{
    /// <summary>
    /// The contract of the FENLARIA customisation of the base data service (FENLARIA.WMS7.Service.BaseInfoService), for internal callers.
    /// </summary>
    public interface IInternalBaseInfoService
    {
    }
}
