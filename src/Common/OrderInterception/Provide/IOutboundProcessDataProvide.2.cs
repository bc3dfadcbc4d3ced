/*
 * Outbound process data provider with getter-only lists of shipping order details, pick details
 * and detail histories, a SetProcessData overload for each type, and a settable nullable Step.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.OrderInterception.Provide
{
    /// <summary>
    /// 需要根据传入的处理数据动态修改数据，所以非接口只读
    /// </summary>
    public interface IOutboundProcessDataProvide : IProcessDataProvide
    {
        List<shipping_order_detail> ProcessDetails { get; }
        List<shipping_pick_detail> ProcessPicks { get; }
        List<shipping_detail_history> ProcessHistories { get; }
        int? Step { get; set; }

        /// <summary>
        /// The three overloads differ only by list element type, so a call with an untyped null
        /// literal is ambiguous at compile time.
        /// </summary>
        void SetProcessData(List<shipping_order_detail> details);
        void SetProcessData(List<shipping_pick_detail> picks);
        void SetProcessData(List<shipping_detail_history> histories);
    }
}
