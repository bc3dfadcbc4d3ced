/*
 * Holds one sort row of a destination location rule; its LINE_ID is nullable.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DestinationLocRuleSortEditDTO
    {
        public string DESTINATION_LOC_RULE_ID { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
