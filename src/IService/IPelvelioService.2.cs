/*
 * Declares inventory-history and billing lookups. ExecInvHistory takes a date and returns nothing,
 * the SKU autocomplete search takes SearchParameters, and two bool checks report whether a billing
 * record exists for a receipt or an order.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPelvelioService
    {
        void ExecInvHistory(DateTime date);
        List<SkuAdvancedRetrievalQueryDTO> AutoComplateSearchSku(SearchParameters search);
        /// <summary>
        /// 是否存在入库计费单
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        bool IsExistReceiptBilling(string receiptId);
        /// <summary>
        /// 是否存在出库计费单
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        bool IsExistShippingBilling(string orderId);
    }
}
