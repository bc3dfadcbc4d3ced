/*
 * Hands disassembly cancel-stockup processing the stockup records to undo, as a list of GUID
 * strings.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸-取消备货-数据提供者
    /// </summary>
    public interface IDisassemblyCancelStockupDataProvide
    {
        void SetProcessData(List<string> stockupGuids);
    }
}
