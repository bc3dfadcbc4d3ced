namespace FENLARIA.WMS7.IService
{
    public interface IBaseInfoService
    {
    }
}
