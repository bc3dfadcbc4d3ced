namespace SCM.WMS7.DTO.Enum
{
    /// <summary>How a warehouse KPI rule deducts points (wh_kpi_rule.DEDUCTION_WAY); the tree names no deduction
    /// way, so it holds none.</summary>
    public enum DeductionWay
    {
    }
}
