namespace SCM.WMS7.DTO.Other.TerminalOperateStatistics
{
    /// <summary>
    /// The operation whose scan records are counted together: a start record's columns that the statistics row takes from
    /// its group (TerminalOperateStatisticsProcessor.GenerateOperateStatistics), mapped from that record
    /// (TerminalOperateAPPService.SyncTerminalOperateStatistics) and searched by as conditions.
    /// </summary>
    public class StatisticsRequest
    {
        public string MODEL_NAME { get; set; }
        public string FUNCTION_NAME { get; set; }
        public string ORDER_NUMBER { get; set; }
        public string OWNER_ID { get; set; }
        public string OPERATED_BY { get; set; }
    }
}
