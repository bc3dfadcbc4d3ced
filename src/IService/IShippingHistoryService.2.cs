/*
 * Declares an outbound history contract marked with WCF's ServiceContract attribute. It covers
 * searches, a lookup by id, a lookup by order, and edits over shipping_detail_history, plus one
 * insert that takes receipt_serial_detail rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using System.ServiceModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出库历史
    /// </summary>
    [ServiceContract]
    public interface IShippingHistoryService
    {
        List<ShippingSerialDetailHistoryQueryDTO> Search(SearchParameters searchParameters);

        /// <summary>
        /// The input rows are receipt_serial_detail entities, not shipping history entities.
        /// </summary>
        void InsertToShippingHistory(List<receipt_serial_detail> List);
        shipping_detail_history Get(string id);
        List<shipping_detail_history> Gets(string orderId);
        List<shipping_detail_history> Searchs(SearchParameters searchParameters);
        void Edit(ShippingDetailHistoryEditDTO editDto);
    }
}
