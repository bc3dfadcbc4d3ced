namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status of an order change history row (order_change_history.STATUS): a failed change is stored as
    /// EXECUTE_FAIL (OrderChangeProcessor.Fail) and retried when its status is 失败, so the two are one code.
    /// </summary>
    public enum OrderChangeHistoryStatus
    {
        New,
        EXECUTE_FAIL,
        失败 = EXECUTE_FAIL,
    }
}
