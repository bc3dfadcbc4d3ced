using System;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundCommonMethod
    {
        /// <summary>
        /// Sends a received receipt to the transport system (InboundInfoService.58, in a task of its own after the
        /// receiving is committed). Nothing in the tree shows that message, so a call refuses.
        /// </summary>
        public void SendJsonByTMS(string receiptId, WHConfigQueryDTO wh)
        {
            throw new NotSupportedException("InboundCommonMethod.SendJsonByTMS is not in this tree.");
        }
    }
}
