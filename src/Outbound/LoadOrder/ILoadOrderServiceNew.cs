/*
 * Service over one load order, with LoadOrderOptions from IHasOptions. AddDetail, DeleteDetail,
 * LoadComplete and CancelLoadComplete take no arguments, so they act on held state such as Order
 * and ProcessDetails; Add and AddDetails take their data directly.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Outbound.LoadOrder
{
    /// <summary>
    /// 装车单 新接口
    /// </summary>
    public interface ILoadOrderServiceNew : IHasOptions<SCM.WMS7.Service.Outbound.LoadOrder.LoadOrderOptions>
    {
        load_order Order { get; }

        List<load_order_detail> ProcessDetails { get; }

        void Init(string loadId);

        void AddDetail();

        void DeleteDetail();

        void LoadComplete();

        void CancelLoadComplete();

        string Add(LoadOrderEditDTO order);

        void AddDetails(string loadId, List<load_order_detail> details);
    }
}
