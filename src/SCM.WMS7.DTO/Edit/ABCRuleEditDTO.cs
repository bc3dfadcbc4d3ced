/*
 * Defines an ABC rule: its name, cycle type, and active and default flags as strings; five
 * nullable weights for inventory rotation, pick, replenish, shipped quantity and subscribe count;
 * and receipt and shipping order constraint ids, each with its own list of
 * ConstraintsDetailEditDTO details.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ABCRuleEditDTO
    {
        public string ABC_CYCLE_TYPE { get; set; }
        public decimal? ABC_INVENTORY_ROTATION_WEIGHT { get; set; }
        public decimal? ABC_PICK_FREQUENCY_WEIGHT { get; set; }
        public decimal? ABC_REPLENISH_FREQUENCY_WEIGHT { get; set; }
        public string ABC_RULE_ID { get; set; }
        public string ABC_RULE_NAME { get; set; }
        public decimal? ABC_SHIPPED_QTY_WEIGHT { get; set; }
        public decimal? ABC_SUBSCRIBE_COUNT_WEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public List<ConstraintsDetailEditDTO> ReceiptOrderConstraintDetails { get; set; }
        public List<ConstraintsDetailEditDTO> ShippingOrderConstraintDetails { get; set; }
        public string RP_CONSTRAINT_ID { get; set; }
        public string SO_CONSTRAINT_ID { get; set; }
    }
}
