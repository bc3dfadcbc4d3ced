/*
 * PreLoad takes a list of guids, and GetOrders returns putaway task detail rows as a list.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IPutawayTaskDetailPreLoadProcessor
    {
        //数据
        List<putaway_task_detail> GetOrders();

        //预加载数据
        void PreLoad(List<string> guIds);
    }
}
