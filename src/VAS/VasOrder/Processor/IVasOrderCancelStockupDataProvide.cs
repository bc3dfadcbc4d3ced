/*
 * Hands VAS cancel-stockup processing the stockup records to undo, as GUID strings.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// VAS-取消备货-数据提供者
    /// </summary>
    public interface IVasOrderCancelStockupDataProvide
    {
        void SetProcessData(List<string> stockupGuids);
    }
}
