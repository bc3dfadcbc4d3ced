/*
 * Records how much of which consumable was used for an order, carton and packing, under which
 * match rule and rule set, with confirmation, reverse marking and inventory deduction flags.
 */
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A consumables use (consumables_history), as edited.</summary>
    public class ConsumablesHistoryEditDTO
    {
        public string GUID { get; set; }
        public string BUSINESS_TYPE { get; set; }
        public string CARTON_NO { get; set; }
        public string CONSUMABLES_ID { get; set; }
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }
        public string CONSUMABLES_NAME { get; set; }
        public string CONSUMP_CONFIRM { get; set; }
        public string IS_SUB_INV_QTY { get; set; }
        public string ORDER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string REVERSE_MARKING { get; set; }
        public string RULE_SET_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        /// <summary>
        /// Nullable, so a missing quantity stays null rather than 0.
        /// </summary>
        public decimal? USE_QTY { get; set; }
    }
}
