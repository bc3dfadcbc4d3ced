/*
 * Binds one replenishment by id through Register, returns it from GetOrder and exposes OrderId as
 * a read-only string.
 */
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Udf;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IReplenishmentRelatedData
    {
        //orderId
        string OrderId { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string replenishmentId);

        /// <summary>
        /// 获取单据
        /// </summary>
        replenishment GetOrder();

        /// <summary>
        /// Converts the replenishment passed in by the caller, which need not be the registered
        /// one, into a ReplenishmentUdf.
        /// </summary>
        ReplenishmentUdf ToUdf(replenishment order);
    }
}
