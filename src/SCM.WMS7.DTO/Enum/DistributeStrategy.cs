namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Distribution (cross-dock) strategy of a distribute_rule, stored as its number in
    /// DISTRIBUTE_STRATEGY. DistributeStrategyFactory builds the class named
    /// DistributeStrategy + member name. 20 is the by-customer rule and 110 the Brarito rule that
    /// the code tests by number (BaseInfoService.166.cs, BaseInfoService.162.cs).
    /// </summary>
    public enum DistributeStrategy
    {
        ByCustomerRate = 10,
        客户 = 20,
        用户组 = 30,
        ByRate = 40,
        ByCustomerAverage = 50,
        BraritoByPackLevel = 100,
        BraritoAverageByPackLevel = 110,
        BraritoFresh = 120,
    }
}
