/*
 * Produces load_order_detail rows from the LoadOrderOptions it is given; the method is named
 * Builder.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    /// <summary>
    /// 装车单详细数据 构造接口
    /// </summary>
    public interface IDetailBuilder
    {
        List<load_order_detail> Builder(LoadOrderOptions options);
    }
}
