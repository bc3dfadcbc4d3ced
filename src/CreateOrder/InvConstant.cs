namespace SCM.WMS7.Service.CreateOrder
{
    public static class InvConstant
    {
        /// <summary>
        /// Status of an inventory transfer detail (TRANSFER_STATUS_SC), with the numbers of
        /// SCM.WMS7.DTO.Enum.InvTransferStatus: transferred = confirmed (60), finished = closed (150).
        /// </summary>
        public enum CodeInvTransferDetailTransferStatus
        {
            New = SCM.WMS7.DTO.Enum.InvTransferStatus.New,
            Allocated = SCM.WMS7.DTO.Enum.InvTransferStatus.Allocated,
            Transfered = SCM.WMS7.DTO.Enum.InvTransferStatus.Confirmed,
            Finish = SCM.WMS7.DTO.Enum.InvTransferStatus.Closed
        }
    }
}
