namespace FENLARIA.WMS7.IService
{
    public interface IInternalBaseInfoService
    {
    }
}
