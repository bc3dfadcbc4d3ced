/*
 * Bundles a billing rec statement query header, its detail lines and a BillingRecMac into one
 * payload.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Dto
{
    public class RecInfoDTOAPI
    {
        public BillingRecStatementQueryDTOAPI billingRec { get; set; }
        public List<BillingRecStatementDetailAPI> billingRecDetail { get; set; }
        public BillingRecMac billingRecMac { get; set; }
    }
}
