/*
 * Extends IProcessDataProvide with read-only order detail, pick and history lists, a
 * SetProcessData overload for each, and a nullable int Step that can be read and set.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OrderInterception.Provide
{
    public interface IOutboundProcessDataProvide : IProcessDataProvide
    {
        List<shipping_order_detail> ProcessDetails { get; }
        List<shipping_pick_detail> ProcessPicks { get; }
        List<shipping_detail_history> ProcessHistories { get; }
        int? Step { get; set; }
        void SetProcessData(List<shipping_order_detail> details);
        void SetProcessData(List<shipping_pick_detail> picks);
        void SetProcessData(List<shipping_detail_history> histories);
    }
}
