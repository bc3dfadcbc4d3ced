using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Serial number history for shipped orders.
    /// </summary>
    public interface IShippingSerialDetailHistoryService
    {
        /// <summary>
        /// 插入
        /// </summary>
        /// <param name="serialHistoryModel"></param>
        void Edit(ShippingSerialDetailHistoryEditDTO serialHistoryModel);

        /// <summary>
        /// Queries serial number history rows.
        /// </summary>
        List<shipping_serial_detail_history> Search(SearchParameters searchParameters);

        /// <summary>
        /// 根据guid查询
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        shipping_serial_detail_history GetModelByGuid(string guid);

        /// <summary>
        /// 设置操作单体数据
        /// </summary>
        /// <param name="serialHistory"></param>
        void SetParam(shipping_serial_detail_history serialHistory);
        /// <summary>
        /// 预提交检测
        /// </summary>
        void CheckStatus();

        /// <summary>
        /// 更新udf
        /// </summary>
        /// <param name="shippingOrderId">出库单</param>
        /// <param name="serialNos">序列号(同时指定出库单+序列号则针对出库单内序列号明细更新udf,只指定一种或全不指定,则使用另一个维度匹配更新)</param>
        /// <param name="udf">udf赋值对象</param>
        void UpdateUdf(string shippingOrderId, List<string> serialNos,UDFSettingDTO udf);
    }
}
