// Stand-in for another system of the suite (SCM.Contract.Common), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Common
{
    public static class CommonHelper
    {
    }
}
