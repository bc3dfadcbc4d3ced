namespace SCM.WMS7.DTO.Other.TerminalOperateStatistics
{
    public class StatisticsRequest
    {
    }
}
