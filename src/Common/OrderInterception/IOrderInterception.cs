/*
 * Intercepts an order by id; SetProvide supplies the process data provider it can use.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OrderInterception
{
    public interface IOrderInterception
    {
        void Intercept(string orderId);
        void SetProvide(Provide.IProcessDataProvide dataProvide);
    }
}
