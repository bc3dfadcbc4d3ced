// Stand-in for another system of the suite (SCM.Contract.Message.IService.Proxy), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Message.IService.Proxy
{
    public static class MsgServiceProxy
    {
    }
}
