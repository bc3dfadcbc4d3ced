namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The status codes of a count plan (inv_count_plan.STATUS, compared through Ordinal()): a plan is created New (10,
    /// InvCountPlanService.Create) and enabled as it moves on to Processing (20), the only step UpdateStatus lets follow
    /// New, which the plan processor requires before it runs; an expired plan takes a code of its own.
    /// </summary>
    public enum InvCountPlanStatus
    {
        Enabled = 20,
        Expired = 150,
    }
}
