/*
 * Carries only the id of a relay selection rule.
 */
namespace SCM.WMS7.DTO.Query
{
    public class RelaySelectionRuleQueryDTO
    {
        public string RELAY_SELECTION_ID { get; set; }
    }
}
