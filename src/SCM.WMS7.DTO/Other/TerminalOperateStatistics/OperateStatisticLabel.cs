namespace SCM.WMS7.DTO.Other.TerminalOperateStatistics
{
    public static class OperateStatisticLabel
    {
    }
}
