// Stand-in for another system of the suite (SCM.Contract.WebWork.IService), which can't be had: declared from its uses in src/.
namespace SCM.Contract.WebWork.IService
{
    public interface IMQProducerService
    {
    }
}
