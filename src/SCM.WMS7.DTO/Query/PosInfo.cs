/*
 * POS payment data: the app and transaction type, PosNo and PosElempleeNo, a request GUID, a
 * receivable-payable id, the amount paid and the POS return data.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PosInfo
    {
        public string AppType { get; set; }
        /// <summary>
        /// A nullable decimal, so null means no amount was given.
        /// </summary>
        public decimal? PayAmount { get; set; }
        public string PosElempleeNo { get; set; }
        public string PosNo { get; set; }
        public string PosReturnData { get; set; }
        public string ReceivablePayableId { get; set; }
        public string RequestGUID { get; set; }
        public string TransType { get; set; }
    }
}
