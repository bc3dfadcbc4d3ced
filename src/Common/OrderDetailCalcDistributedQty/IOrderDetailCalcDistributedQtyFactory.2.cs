/*
 * Selects an IOrderDetailCalcDistributedQty implementation by distributed-quantity type.
 */
namespace SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty
{
    /// <summary>
    /// Values 0, 1 and 2 are explicit, so integers stored or passed for this enum keep their
    /// meaning even if members are reordered.
    /// </summary>
    public enum OrderDetailDistributedQtyType
    {
        /// <summary>
        /// 备货
        /// </summary>
        Stockup = 0,

        /// <summary>
        /// 寻货
        /// </summary>
        Allocate = 1,

        /// <summary>
        /// 预寻
        /// </summary>
        PreAllocate = 2
    }

    public interface IOrderDetailCalcDistributedQtyFactory
    {
        IOrderDetailCalcDistributedQty CreateInstance(OrderDetailDistributedQtyType type);
    }
}
