/*
 * Carries a billing party and two invoice identifier strings as plain properties.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReturnInvoiceInfo
    {
        public string BILLING_PARTY { get; set; }
        public string FPDM_FPHM { get; set; }
        public string FPQQLSH { get; set; }
    }
}
