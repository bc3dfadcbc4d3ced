namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status of a putaway task line (PT_STATUS_SC, int): not yet put away is the new line's 10
    /// (PT_STATUS_SC == 10 for the lines still to do; PutawayStatus.New).
    /// </summary>
    public enum PTTaskStatus
    {
        NoReceived = 10,
    }
}
