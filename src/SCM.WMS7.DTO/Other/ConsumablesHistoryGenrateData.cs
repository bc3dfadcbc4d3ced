namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// A request to record consumables use by a match rule (GenerateConsumablesHistoryProcessor): the rule, whose
    /// active lines name the module each registers, and the search of that module's rows (the generators' SearchDetails).
    /// </summary>
    public class ConsumablesHistoryGenrateData
    {
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }

        public Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel QueryModel { get; set; }
    }
}
