// Stand-in for another system of the suite (SCM.Configration.Service.Interface), which can't be had: declared from its uses in src/.
namespace SCM.Configration.Service.Interface
{
    public interface IBaseInfoService
    {
    }
}
