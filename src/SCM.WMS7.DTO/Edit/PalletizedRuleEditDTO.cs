/*
 * Carries one palletizing rule keyed by PALLETIZED_RULE_ID: field and mode codes, a SKU_UDF string
 * and a mantissa-handling flag, all as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PalletizedRuleEditDTO
    {
        public string PALLETIZED_RULE_ID { get; set; }
        public string IS_HANDLE_MANTISSA { get; set; }
        public string PALLETIZED_FIELD_SC { get; set; }
        public string PALLETIZED_MODE_SC { get; set; }
        public string SKU_UDF { get; set; }
    }
}
