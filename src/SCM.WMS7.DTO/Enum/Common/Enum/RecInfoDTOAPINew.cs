/*
 * Bundles one receivable statement: a statement record and a BillingRecMac, plus lists of details,
 * status rows, receivables and receivable details. The global:: prefix makes each type name
 * resolve from the root namespace, and every list is null until it is assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.Common.Enum
{
    public class RecInfoDTOAPINew
    {
        public global::SCM.WMS7.DTO.Api.BillingRecStatementQueryDTOAPI billingRec { get; set; }
        public List<global::SCM.WMS7.DTO.Api.BillingRecStatementDetailAPI> billingRecDetail { get; set; }
        public global::SCM.WMS7.DTO.Api.BillingRecMac billingRecMac { get; set; }
        public List<global::SCM.WMS7.DTO.Query.BillingRecStatementStatusQueryDTO> billingRecStatus { get; set; }
        public List<global::SCM.WMS7.DTO.Query.BillingReceivableQueryDTO> billingReceivable { get; set; }
        public List<global::SCM.WMS7.DTO.Query.BillingReceivableDetailQueryDTO> billingReceivableDetail { get; set; }
    }
}
