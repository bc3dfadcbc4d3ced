/*
 * Holds one POS transaction request record: the app key and type, POS_NO and POS_EMPLEE_NO, order
 * and bill numbers, the amount, reference, QR code and the raw sent data.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The pos_trans_request_record row as the UI edits and lists it (registered against pos_trans_request_record with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PosTransRequestRecordQueryDTO
    {
        public string APPIDKEY { get; set; }
        public string APP_TYPE { get; set; }
        public string BANK_ORDER_NO { get; set; }
        public string BILL_NO { get; set; }
        public string C_TO_B_QRCODE { get; set; }
        public string ERP_ORDER_NO { get; set; }
        public string GUID { get; set; }
        public string LRC_CHECK { get; set; }
        public string MIX_CODE { get; set; }
        public string POS_EMPLEE_NO { get; set; }
        public string POS_NO { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so a record whose date was never set holds DateTime.MinValue.
        /// </summary>
        public DateTime RECORD_DATE { get; set; }
        public string SEND_DATA { get; set; }
        /// <summary>
        /// TRANS_AMOUNT is text, so any arithmetic needs parsing first, and the type lets
        /// non-numeric text through.
        /// </summary>
        public string TRANS_AMOUNT { get; set; }
        public string TRANS_DATE_OLD { get; set; }
        public string TRANS_REFER_NO { get; set; }
        public string TRANS_TYPE { get; set; }
    }
}
