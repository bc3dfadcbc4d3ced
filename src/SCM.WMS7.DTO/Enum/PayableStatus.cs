namespace SCM.WMS7.DTO.Enum
{
    public enum PayableStatus
    {
        EXECUTED,
        WAIT_EXECUTE,
        WAIT_CARRIER_REVIEW,
        NEED_MODIFY,
    }
}
