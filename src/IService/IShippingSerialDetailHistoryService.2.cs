/*
 * Declares operations on shipping_serial_detail_history: edit from a DTO, search, lookup by guid,
 * and UDF updates for an order.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IShippingSerialDetailHistoryService
    {
        void Edit(ShippingSerialDetailHistoryEditDTO serialHistoryModel);
        List<shipping_serial_detail_history> Search(SearchParameters searchParameters);

        shipping_serial_detail_history GetModelByGuid(string guid);
        /// <summary>
        /// SetParam is the only member that takes a history entity as input, while CheckStatus
        /// below takes no arguments.
        /// </summary>
        void SetParam(shipping_serial_detail_history serialHistory);
        void CheckStatus();

        /// <summary>
        /// 修改出库序列号明细历史UDF
        /// </summary>
        /// <param name="serialNos">为null修改整单明细历史UDF,否则修改指定的序列号UDF</param>
        void UpdateUdf(string shippingOrderId, List<string> serialNos, UDFSettingDTO udf);
    }
}
