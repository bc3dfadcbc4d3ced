using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// Disassembly variant with the same assigner and quantity setters as the assembly factory.
    /// Generate takes the whole disassembly order rather than one detail row.
    /// </summary>
    public interface IDisassemblyStockupProcessorFactory:IOrderStockupProcessorFactory
    {
        /// <summary>
        /// 注册库存分配
        /// </summary>
        /// <param name="assignInv"></param>
        void SetAssignInv(SCM.WMS7.Service.Inv.IAssignInv assignInv);

        /// <summary>
        /// 设置备货数量
        /// </summary>
        /// <param name="stockupQty"></param>
        void SetStockupQty(decimal stockupQty);

        /// <summary>
        /// 全额备货
        /// </summary>
        void StockupAllQty();

        /// <summary>
        /// 生成备货数据
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        Outbound.Wave.WaveOrderDistributeInfo Generate(disassembly_order order);
    }
}
