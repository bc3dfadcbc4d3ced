/*
 * Carries a barcode rule header with its flags and the list of its lines; the list stays null
 * until a caller assigns it.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class BarcodeRuleEditDTO
    {
        public string BARCODE_RULE_ID { get; set; }
        public List<BarcodeRuleDetailEditDTO> BarcodeRuleDetailList { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
