/*
 * Two labels: 有效 is 0 and the default, 无效 is 1.
 */
namespace SCM.WMS7.DTO.Other.TerminalOperateStatistics
{
    public enum OperateStatisticLabel
    {
        有效,
        无效,
    }
}
