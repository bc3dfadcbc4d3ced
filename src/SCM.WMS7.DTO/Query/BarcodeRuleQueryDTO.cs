/*
 * A barcode rule header with active and default flags and its details list of
 * BarcodeRuleDetailQueryDTO lines, null until assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class BarcodeRuleQueryDTO
    {
        public string BARCODE_RULE_ID { get; set; }
        public List<BarcodeRuleDetailQueryDTO> details { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
