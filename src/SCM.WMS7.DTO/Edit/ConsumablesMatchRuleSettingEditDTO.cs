/*
 * Describes one consumables setting under a match rule and detail line: which consumable is used,
 * its owner and match type, the constraint IDs that select orders, order lines and SKUs, and the
 * consumable and SKU counts.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ConsumablesMatchRuleSettingEditDTO
    {
        /// <summary>
        /// Nullable, so an omitted count stays null instead of becoming 0; SKU_COUNT below behaves
        /// the same way.
        /// </summary>
        public decimal? CONSUMABLES_COUNT { get; set; }
        public string CONSUMABLES_ID { get; set; }
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }
        public string CONSUMABLES_MATCH_TYPE { get; set; }
        public string CONSUMABLES_NAME { get; set; }
        public string DETAIL_GUID { get; set; }
        public string GUID { get; set; }
        public string IS_SUB_INV_QTY { get; set; }
        public string CONSUMABLES_OWNER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string ORDER_DETAIL_CONSTRAINT_ID { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public decimal? SKU_COUNT { get; set; }
    }
}
