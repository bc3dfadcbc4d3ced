/*
 * Pairs a case id with a vendor LPN id, both strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TBrarito
{
    public class ReturnReceiptDTO
    {
        public string CaseId { get; set; }
        public string VendorLpnId { get; set; }
    }
}
