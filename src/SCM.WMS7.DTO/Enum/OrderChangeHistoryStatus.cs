namespace SCM.WMS7.DTO.Enum
{
    public enum OrderChangeHistoryStatus
    {
        New,
        EXECUTE_FAIL,
        失败,
    }
}
