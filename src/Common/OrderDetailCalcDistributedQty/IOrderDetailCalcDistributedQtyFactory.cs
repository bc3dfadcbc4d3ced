/*
 * CreateInstance returns a calculator for one OrderDetailDistributedQtyType value.
 */
namespace SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty
{
    public interface IOrderDetailCalcDistributedQtyFactory
    {
        IOrderDetailCalcDistributedQty CreateInstance(OrderDetailDistributedQtyType type);
    }
}
