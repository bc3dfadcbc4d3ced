namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// Answers whether receiving may still be cancelled once QC has run.
    /// </summary>
    public interface IQCConditionQuery
    {
        /// <summary>
        /// 业务组参数质检处理是否允许取消收货已开关
        /// </summary>
        /// <param name="ownerId">业务组id</param>
        /// <returns></returns>
        bool IsQcResultProcessingAllowCancelReceivingSwithOn(string ownerId);

        /// <summary>
        /// 质检单完成后是否允许取消收货
        /// </summary>
        /// <param name="receiptId">收货单id</param>
        /// <returns></returns>
        bool IsCanCancelReceivingAfterQcCompleted(string receiptId);

        /// <summary>
        /// 质检单详情完成后是否允许取消收货
        /// </summary>
        /// <param name="receiptId">收货单id</param>
        /// <param name="qcDetail">质检单详情</param>
        /// <returns></returns>
        bool IsCanCancelReceivingAfterQcDetailCompleted(string receiptId, Model.Models.qc_detail qcDetail);
    }
}
