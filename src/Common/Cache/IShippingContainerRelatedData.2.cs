/*
 * Caches one shipping container. Register binds an order id, and the two getters read the
 * container header and its detail rows. No property reports the id that was bound.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IShippingContainerRelatedData
    {
        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        /// 获取单据
        /// </summary>
        shipping_container GetOrder();

        /// <summary>
        /// 获取单据明细
        /// </summary>
        List<shipping_container_detail> GetDetails();
    }
}
