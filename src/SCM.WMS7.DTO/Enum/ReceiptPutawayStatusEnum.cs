namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// A put-away line's PT_STATUS_SC as the code compares it: open 10, in progress 20 (as
    /// PutawayDetailStatusCode).
    /// </summary>
    public enum ReceiptPutawayStatusEnum
    {
        DOING = 20,
        OPEN = 10,
    }
}
