namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptPutawayStatusEnum
    {
        DOING,
        OPEN,
    }
}
