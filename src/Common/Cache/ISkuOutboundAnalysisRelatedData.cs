/*
 * SKU outbound analysis cache: Register takes the order id, and the getters return the analysis,
 * its details, all status rows, or one status by step.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ISkuOutboundAnalysisRelatedData
    {
        string OrderId { get; }

        void Register(string orderId);

        sku_outbound_analysis GetOrder();

        List<sku_outbound_analysis_detail> GetDetails();

        List<sku_outbound_analysis_status> GetStatus();

        sku_outbound_analysis_status GetStatus(int step);
    }
}
