using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    /// <summary>
    /// 明细生成器
    /// </summary>
    public interface IDetailBuilder
    {
        /// <summary>
        /// 生成
        /// </summary>
        List<load_order_detail> Builder(LoadOrderOptions options);
    }
}
