/*
 * Carries imported user authorization rows together with a rule id and a line id.
 */
namespace SCM.WMS7.DTO.Import
{
    public class ImportAuthorizationDTO
    {
        public List<global::SCM.WMS7.DTO.Query.UserAuthorzationQueryDTO> ImportData { get; set; }
        public decimal LineId { get; set; }
        public string RuleId { get; set; }
    }
}
