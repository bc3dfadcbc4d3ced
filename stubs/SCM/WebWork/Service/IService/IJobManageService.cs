// Stand-in for another system of the suite (SCM.WebWork.Service.IService), which can't be had: declared from its uses in src/.
namespace SCM.WebWork.Service.IService
{
    public interface IJobManageService
    {
    }
}
