namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of ReceiptStep (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// (Arrival 20, Palletized 30 - the step InboundProcessor.UpdateCurrentProcess follows by PALLETIZED_QTY and a customer's palletizing writes (EXECUTE_RPSTEP_SC=30) -, PartReceive 35, Receiving 40, Putaway 60 as for receipts.) PreQc, Qc, PtQC, QcCheck, QcUnload, Execute, WarehouseTask, QcSubmit, QcConfirm have no code on that scale and take distinct values from 200.
    /// </summary>
    public static class ReceiptStep
    {
        public const int New = 10;
        public const int Putaway = 60;
        public const int Palletized = 30;
        public const int Arrival = 20;
        public const int Receiving = 40;
        public const int PreQc = 240;
        public const int Qc = 250;
        public const int PtQC = 260;
        public const int QcCheck = 270;
        public const int QcUnload = 280;
        public const int PartReceive = 35;
        public const int Palletize = 30;
        public const int Receive = 40;
        public const int Execute = 320;
        public const int WarehouseTask = 330;
        public const int QcSubmit = 340;
        public const int QcConfirm = 350;
    }
}
