/*
 * Pairs a batch PreLoad over replenishment ids with GetOrders, which returns the replenishment
 * rows as a list.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IReplenishmentPreLoadProcessor
    {
        //数据
        List<replenishment> GetOrders();

        /// <summary>
        /// 预加载数据 
        /// </summary>
        void PreLoad(List<string> replenishmentIds);
    }
}
