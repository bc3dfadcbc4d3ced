/*
 * Receives the bundle that holds the quantity provider and the inventory-assignment provider for
 * disassembly stockup.
 */
namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyStockupDataProvide
    {
        /// <summary>
        /// 传领料数据提供者
        /// </summary>
        /// <param name="provides"></param>
        void SetProvides(IDisassemblyStockupDataProvides provides);
    }
}
