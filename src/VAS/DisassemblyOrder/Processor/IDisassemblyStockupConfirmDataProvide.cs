/*
 * Hands disassembly stockup confirmation the stockup records to confirm, as a list of GUID
 * strings.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸-备货确认-数据提供者
    /// </summary>
    public interface IDisassemblyStockupConfirmDataProvide
    {
        void SetProcessData(List<string> stockupGuids);
    }
}
