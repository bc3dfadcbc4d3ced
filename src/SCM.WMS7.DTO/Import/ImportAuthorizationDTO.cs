namespace SCM.WMS7.DTO.Import
{
    public class ImportAuthorizationDTO
    {
        public string ImportData { get; set; }
        public decimal LineId { get; set; }
        public string RuleId { get; set; }
    }
}
