using SCM.WMS7.DTO.Udf;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Cache for one replenishment order.
    /// </summary>
    public interface IReplenishmentRelatedData
    {
        /// <summary>
        /// 缓存的订单ID
        /// </summary>
        string OrderId { get; }

        /// <summary>
        /// 设置指定的订单ID，注意，在Register之前要设置以及设置相关的值数据
        /// </summary>
        /// <param name="replenishmentId"></param>
        void Register(string replenishmentId);

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <returns></returns>
        replenishment GetOrder();
        /// <summary>
        /// Builds the UDF view of the given order.
        /// </summary>
        ReplenishmentUdf ToUdf(replenishment order);
    }
}
