/*
 * Bundles one serial rule with its lists of receipt types and shipping types; each list stays null
 * until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuSerialRule
    {
        public SerialRuleQueryDTO serialRule { get; set; }
        public List<SerialRuleReceiptTypeQueryDTO> serialRuleReceiptType { get; set; }
        public List<SerialRuleShippingTypeQueryDTO> serialRuleShippingType { get; set; }
    }
}
