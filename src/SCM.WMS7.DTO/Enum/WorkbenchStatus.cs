namespace SCM.WMS7.DTO.Enum
{
    public enum WorkbenchStatus
    {
        ReturnLocation,
        Enqueue,
        Pending,
    }
}
