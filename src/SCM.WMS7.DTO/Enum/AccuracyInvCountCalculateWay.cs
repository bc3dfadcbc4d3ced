namespace SCM.WMS7.DTO.Enum
{
    /// <summary>How an accuracy KPI rule counts stock-count accuracy (wh_kpi_rule.CALCULATION_WAY); one per
    /// calculator (InvCountAccuracyInv / InvCountAccuracyLoc / InvCountAccuracySku).</summary>
    public enum AccuracyInvCountCalculateWay
    {
        Inv,
        Loc,
        Sku,
    }
}
