namespace SCM.WMS7.DTO.Enum
{
    public enum InvOperationType
    {
        PutawayTask,
        Putaway,
        Allocate,
        MoveConfirm,
        ReceiptReceiving,
        Shipping,
        Pick,
        MoveAllocate,
        Move,
        TransferAllocate,
        TransferConfirm,
        Adj,
        Transfer,
        Received,
        Hold,
    }
}
