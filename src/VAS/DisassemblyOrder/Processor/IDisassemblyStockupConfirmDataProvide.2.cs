/*
 * Receives the stockup entries to confirm as string identifiers.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyStockupConfirmDataProvide
    {
        void SetProcessData(List<string> stockupGuids);
    }
}
