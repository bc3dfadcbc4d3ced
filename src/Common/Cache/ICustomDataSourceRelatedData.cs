using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Cache for one custom data source row.
    /// </summary>
    public interface ICustomDataSourceRelatedData
    {
        string OrderId { get; }

        /// <summary>
        /// 设置指定的订单ID，注意，在Register之前要设置以及设置相关的值数据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        /// 填充数据
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="orders"></param>
        void Fill(List<string> orderIds, List<custom_data_source> orders = null);

        /// <summary>
        /// 获取订单详细
        /// </summary>
        /// <returns></returns>
        custom_data_source GetOrder();
    }
}
