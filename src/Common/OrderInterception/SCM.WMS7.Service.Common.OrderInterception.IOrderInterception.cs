/*
 * SetProvide takes an IProcessDataProvide, and Intercept takes one order id.
 */
using SCM.WMS7.Service.Common.OrderInterception.Provide;

namespace SCM.WMS7.Service.Common.OrderInterception
{
    public interface IOrderInterception
    {
        void Intercept(string orderId);

        void SetProvide(IProcessDataProvide dataProvide);
    }
}
