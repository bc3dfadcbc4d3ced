/*
 * Register takes a shipping container order id; GetOrder and GetDetails return that container and
 * its detail rows.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IShippingContainerRelatedData
    {
        void Register(string orderId);

        shipping_container GetOrder();

        List<shipping_container_detail> GetDetails();
    }
}
