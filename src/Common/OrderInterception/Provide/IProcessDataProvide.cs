/*
 * Declares IProcessDataProvide, an interface with no members to implement.
 */
namespace SCM.WMS7.Service.Common.OrderInterception.Provide
{
    public interface IProcessDataProvide
    {
    }
}
