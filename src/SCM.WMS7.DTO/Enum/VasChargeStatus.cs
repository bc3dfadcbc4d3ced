namespace SCM.WMS7.DTO.Enum
{
    public enum VasChargeStatus
    {
        Billing,
        New,
    }
}
