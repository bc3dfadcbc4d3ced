/*
 * Plain carrier for one outbound-status notice: seller, request type, warehouse, the order ids it
 * covers, acting user and session, an untyped extra payload and a creation time.
 */
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>The data of one outbound-status notice (ReceiptResultNotice.CreateOutboundDataToAS).</summary>
    public class ReceiptResultNoticeData
    {
        public string SellerUnitCode { get; set; }
        public string ReqType { get; set; }
        public string WhId { get; set; }
        /// <summary>
        /// Null until assigned; nothing here creates the list.
        /// </summary>
        public List<string> OrderIds { get; set; }
        public string UserId { get; set; }
        public string UserSessionId { get; set; }
        public object Extra { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}
