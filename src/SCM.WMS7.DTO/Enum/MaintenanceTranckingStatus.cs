namespace SCM.WMS7.DTO.Enum
{
    public enum MaintenanceTranckingStatus
    {
        New,
        Cancel,
        Confirm,
    }
}
