namespace SCM.WMS7.DTO.Enum
{
    public enum InvCountPlanStatus
    {
        Enabled,
        Expired,
    }
}
