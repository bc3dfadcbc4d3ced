/*
 * One detail line of a barcode rule. It names the barcode field and type read, length limits, a
 * fixed character and length, business type, processing logic and the API address. detailFilters
 * holds its BarcodeRuleFilterQueryDTO conditions and stays null until assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class BarcodeRuleDetailQueryDTO
    {
        public string BARCODE_RULE_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public List<BarcodeRuleFilterQueryDTO> detailFilters { get; set; }
        public string SKU_ID { get; set; }
        public string API_ADDRESS { get; set; }
        public string BARCODE_FIELD { get; set; }
        public string BARCODE_TYPE { get; set; }
        public string BUSINESS_TYPE_SC { get; set; }
        public string FIXED_CHAR { get; set; }
        /// <summary>
        /// FIXED_LENGTH, MAX_LENGTH and MIN_LENGTH are non-nullable ints, so an unset limit reads 0
        /// and callers have to treat 0 on their own terms.
        /// </summary>
        public int FIXED_LENGTH { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_MATCH_CUSTOMER_ID { get; set; }
        public int MAX_LENGTH { get; set; }
        public int MIN_LENGTH { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string RULE_CALL_NAME { get; set; }
    }
}
