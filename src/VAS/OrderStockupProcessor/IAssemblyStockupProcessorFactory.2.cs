using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// Assembly variant of the stock-up factory. It holds an inventory assigner and a quantity
    /// choice, either a fixed amount or StockupAllQty. It builds distribute info from one BOM
    /// detail.
    /// </summary>
    public interface IAssemblyStockupProcessorFactory:IOrderStockupProcessorFactory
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
        /// <param name="detail"></param>
        /// <returns></returns>
        SCM.WMS7.Service.Outbound.Wave.WaveOrderDistributeInfo Generate(assembly_bom_detail detail);
    }
}
