/*
 * Chooses the distributed-quantity calculator for a shipping detail. Stock-up and pre-allocate
 * types get the calculator that takes the larger of the stock-up and allocation totals; every
 * other type gets the allocated-picked-shipped sum.
 */
namespace SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty
{
    public class OrderDetailCalcDistributedQtyFactory : IOrderDetailCalcDistributedQtyFactory
    {
        /// <summary>获取明细已分配数量计算器</summary>
        /// <param name="type">计算类型</param>
        public IOrderDetailCalcDistributedQty CreateInstance(OrderDetailDistributedQtyType type)
        {
            if (type == OrderDetailDistributedQtyType.Stockup ||
                type == OrderDetailDistributedQtyType.PreAllocate)
            {
                // 备货或预分配(备货已分+预分配数量)
                return new OrderDetailCalcStockupDistributedQty();
            }
            // 分配(分配数量+拣货数量+出库数量)
            return new OrderDetailCalcAllocateDistributedQty();
        }
    }
}
