namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Stock warning status written to an order line (WARNING_STATUS, int) by the expiry check: a line whose
    /// stock is under the warning days is DELAY (过期), otherwise RESERVATION (预警), as the code's other checks
    /// of the same kind write 30 and 20.
    /// </summary>
    public enum ALLOCATE_WARING_STATUS
    {
        RESERVATION = 20,
        DELAY = 30,
    }
}
