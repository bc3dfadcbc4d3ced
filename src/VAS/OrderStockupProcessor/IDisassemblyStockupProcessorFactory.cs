/*
 * Disassembly stockup factory that takes an inventory assignment method and a stockup quantity or
 * the all-quantity option.
 */
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// 拆卸单 备货处理器工厂
    /// </summary>
    public interface IDisassemblyStockupProcessorFactory : IOrderStockupProcessorFactory
    {

        void SetAssignInv(IAssignInv assignInv);
        void SetStockupQty(decimal stockupQty);
        void StockupAllQty();
        /// <summary>
        /// Takes a whole disassembly order, whereas the assembly and VAS factories take a single
        /// detail line.
        /// </summary>
        WaveOrderDistributeInfo Generate(disassembly_order order);
    }
}
