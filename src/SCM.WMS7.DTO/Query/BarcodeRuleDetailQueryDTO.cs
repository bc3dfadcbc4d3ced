using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class BarcodeRuleDetailQueryDTO
    {
        public string BARCODE_RULE_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public List<BarcodeRuleFilterQueryDTO> detailFilters { get; set; }
        public string SKU_ID { get; set; }
    }
}
