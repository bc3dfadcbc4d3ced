/*
 * Three bool checks: one is keyed by owner id, two by receipt id, and the last also takes a
 * qc_detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inbound
{
    public interface IQCConditionQuery
    {
        bool IsQcResultProcessingAllowCancelReceivingSwithOn(string ownerId);

        bool IsCanCancelReceivingAfterQcCompleted(string receiptId);

        bool IsCanCancelReceivingAfterQcDetailCompleted(string receiptId, qc_detail qcDetail);
    }
}
