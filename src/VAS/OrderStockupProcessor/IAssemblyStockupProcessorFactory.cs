/*
 * Assembly stockup factory that takes an inventory assignment method and a stockup quantity or the
 * all-quantity option, and generates distribution info per BOM detail.
 */
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    public interface IAssemblyStockupProcessorFactory : IOrderStockupProcessorFactory
    {
        void SetAssignInv(IAssignInv assignInv);
        void SetStockupQty(decimal stockupQty);
        void StockupAllQty();
        WaveOrderDistributeInfo Generate(assembly_bom_detail detail);
    }
}
