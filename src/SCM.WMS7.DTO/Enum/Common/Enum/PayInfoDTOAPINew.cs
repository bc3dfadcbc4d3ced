/*
 * Bundles one payable statement: a single statement query record and a BillingPayStatement, plus
 * lists of statement details, status rows, payables and payable details. None of the lists is
 * initialised, so each is null until it is set.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.Common.Enum
{
    public class PayInfoDTOAPINew
    {
        public BillingPayStatementQueryDTOAPI billingPay { get; set; }
        public List<BillingPayStatementDetailAPI> billingPayDetail { get; set; }
        public BillingPayStatement billingPayMac { get; set; }
        public List<BillingPayStatementStatusQueryDTO> billingPayStatus { get; set; }
        public List<BillingPayableQueryDTO> billingPayable { get; set; }
        public List<BillingPayableDetailQueryDTO> billingPayableDetail { get; set; }
    }
}
