namespace SCM.WMS7.Service
{
    /// <summary>
    /// The NACL customer's functions that BaseInfoService.35 (BatchSaveReceiptDetailLpn) calls.
    /// </summary>
    public static class NACLFunction
    {
        /// <summary>
        /// Posts the receipt's attachments to the NACL customer over MQ (when the warehouse's MQ_SWITCH is on): the
        /// queue, the message and its receiver are not shown in this tree.
        /// </summary>
        public static void PostAttachment(string receiptId, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            throw new System.NotSupportedException("NACLFunction.PostAttachment is not in this tree.");
        }
    }
}
