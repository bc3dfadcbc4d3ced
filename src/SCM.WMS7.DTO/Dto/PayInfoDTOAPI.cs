/*
 * Bundles a billing pay statement query header, its detail lines and a BillingPayStatement into
 * one payload.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Dto
{
    public class PayInfoDTOAPI
    {
        public BillingPayStatementQueryDTOAPI billingPay { get; set; }
        public List<BillingPayStatementDetailAPI> billingPayDetail { get; set; }
        public BillingPayStatement billingPayMac { get; set; }
    }
}
