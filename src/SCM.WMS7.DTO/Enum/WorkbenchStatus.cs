namespace SCM.WMS7.DTO.Enum
{
    public enum WorkbenchStatus
    {
        ReturnLocation,
        Enqueue,
        Pending,
        已分配未处理,
        等待执行,
    }
}
