/*
 * Confirm request that pairs one SKU's info with a row for each customer it is distributed to.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.LM
{
    public class ShippingWaveDistributeConfirmGroupByCustomerRequest
    {
        public List<ShippingWaveDistributeConfirmGroupByCustomerDTO> DISTRIBUTE_CUSTOMER_LIST { get; set; }
        public SCM.WMS7.DTO.Query.VSkuListQueryDTO SKU_INFO { get; set; }
    }
}
