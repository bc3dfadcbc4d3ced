namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptStep
    {
        New,
        Putaway,
        Palletized,
        Arrival,
        Receiving,
        PreQc,
        Qc,
        PtQC,
        QcCheck,
        QcUnload,
        PartReceive,
        Palletize,
        Receive,
        Execute,
        WarehouseTask,
        QcSubmit,
        QcConfirm,
    }
}
