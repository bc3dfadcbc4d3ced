/*
 * Injects the grouped quantity and inventory providers into disassembly stockup.
 */
namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyStockupDataProvide
    {
        void SetProvides(IDisassemblyStockupDataProvides provides);
    }
}
