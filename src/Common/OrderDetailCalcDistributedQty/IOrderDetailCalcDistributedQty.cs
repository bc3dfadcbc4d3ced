/*
 * Calc returns a decimal for one v_shipping_detail_list row. The enum's three types have implicit
 * values 0, 1 and 2.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty
{
    public interface IOrderDetailCalcDistributedQty
    {
        decimal Calc(v_shipping_detail_list vdetail);
    }

    public enum OrderDetailDistributedQtyType
    {
        Stockup,//拦截配货未使用的(之前为库存锁定单)
        Allocate,//拦截配货净使用的(之前为订单配货)
        PreAllocate//预配货
    }
}
