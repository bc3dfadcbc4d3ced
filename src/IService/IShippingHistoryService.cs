using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Marked as a WCF service contract.
    /// </summary>
    [ServiceContract]
    public interface IShippingHistoryService
    {
        /// <summary>
        /// 出库的序列号查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingSerialDetailHistoryQueryDTO> Search(SearchParameters searchParameters);

        /// <summary>
        /// 出库历史记录的插入
        /// </summary>
        /// <param name="List"></param>
        void InsertToShippingHistory(List<receipt_serial_detail> List);

        /// <summary>
        /// 出库历史的查询
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        shipping_detail_history Get(string id);

        /// <summary>
        /// 出库历史的查询
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        List<shipping_detail_history> Gets(string orderId);

        /// <summary>
        /// 出库历史的查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<shipping_detail_history> Searchs(SearchParameters searchParameters);

        /// <summary>
        /// 出库历史的修改
        /// </summary>
        /// <param name="editDto"></param>
        void Edit(ShippingDetailHistoryEditDTO editDto);
    }
}
