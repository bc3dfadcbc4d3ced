/*
 * Declares a service contract for running the inventory-history job for a date, searching SKUs by
 * parameters, and checking receipts or shipping orders for billing.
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

        /// <summary>
        /// 备货订单拣货高级检索sku线索查询
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        List<SkuAdvancedRetrievalQueryDTO> AutoComplateSearchSku(SearchParameters search);

        /// <summary>
        /// The explicit public modifier changes nothing here, since interface members are public by
        /// default.
        /// </summary>
        public bool IsExistReceiptBilling(string receiptId);

        public bool IsExistShippingBilling(string orderId);
    }
}
