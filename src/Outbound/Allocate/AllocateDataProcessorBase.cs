/*
 * Defines the shared base for allocation processors: subclasses implement Allocate, and
 * CalcAllocateQty picks the quantity to allocate, using the explicit qty when one is given and
 * otherwise the detail's available order quantity.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    /// <summary>
    /// 分派数据处理基类
    /// 抽取通用逻辑
    /// </summary>
    public abstract class AllocateDataProcessorBase : IAllocateDataProcessor
    {
        //业务数据分派
        public abstract List<AllocateInvData> Allocate(shipping_order_detail detail, decimal? qty = null);

        /// <summary>
        /// 计算分派数量
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        protected decimal CalcAllocateQty(shipping_order_detail detail, decimal? qty)
        {
            // An explicit qty of 0 or below is returned unchanged.
            if (!qty.HasValue)
            {
                return detail.GetOrderAvailableQty();
            }
            return qty.Value;
        }
    }
}
