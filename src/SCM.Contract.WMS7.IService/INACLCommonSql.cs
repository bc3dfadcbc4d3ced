using Quantum.Framework;

namespace SCM.Contract.WMS7.IService
{
    /// <summary>
    /// The NACL customer's shared data access (attachments of receipts).
    /// </summary>
    public interface INACLCommonSql
    {
        /// <summary>Posts the attachments of the receipt.</summary>
        void PostAttachment(string receiptId, IWmsWorkContext context);
    }
}
