/*
 * Ties a rule, by RULE_ID and LINE_ID, to a FROM_SKU_PROPERTY and TO_SKU_PROPERTY pair.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SerialRuleInventoryTransferTypeQueryDTO
    {
        public string FROM_SKU_PROPERTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string RULE_ID { get; set; }
        public string TO_SKU_PROPERTY { get; set; }
    }
}
