/*
 * One filter condition of a replenishment template. REPLENISHMENT_FILTER_TABLE and
 * REPLENISHMENT_FILTER_FIELD name what is tested, OPERATOR and REPLENISHMENT_FILTER_VALUE set the
 * test, and REPLENISHMENT_GROUP and REPLENISHMENT_LOGIC group the line.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ReplenishmentLotFilterEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string REPLENISHMENT_FILTER_FIELD { get; set; }
        public string REPLENISHMENT_FILTER_TABLE { get; set; }
        public string REPLENISHMENT_FILTER_VALUE { get; set; }
        public string REPLENISHMENT_GROUP { get; set; }
        public string REPLENISHMENT_LOGIC { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
