/*
 * Holds one POS transaction response record: the return code and error text, bank, card and order
 * numbers, amounts, QR code, dates and the raw accepted data.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The pos_trans_reponse_record row as the UI edits and lists it (registered against pos_trans_reponse_record with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PosTransReponseRecordQueryDTO
    {
        public string ACCEPT_DATA { get; set; }
        /// <summary>
        /// ACTUAL_PAY_AMOUNT and DISCOUNT_AMOUNT are strings, so any sum or comparison must parse
        /// them first, and the type lets non-numeric text through.
        /// </summary>
        public string ACTUAL_PAY_AMOUNT { get; set; }
        /// <summary>
        /// AUDIT_DATE, TRANS_DATE and TRANS_TIME are strings, so their format is whatever the
        /// source wrote; nothing here checks it.
        /// </summary>
        public string AUDIT_DATE { get; set; }
        public string AUTH_NO { get; set; }
        public string BANK_CARD_NO { get; set; }
        public string BANK_NO { get; set; }
        public string BANK_ORDER_NO { get; set; }
        public string BILL_NO { get; set; }
        public string CARD_TYPE { get; set; }
        public string CLIENT_NO { get; set; }
        public string C_TO_B_DATE { get; set; }
        public string C_TO_B_ORDER_STATUS { get; set; }
        public string C_TO_B_QRCODE { get; set; }
        public string DISCOUNT_AMOUNT { get; set; }
        public string DISCOUNT_COMMENT { get; set; }
        public string ERP_ORDER_NO { get; set; }
        public string ERROR_MSG { get; set; }
        public string LOT { get; set; }
        public string LRC_CHECK { get; set; }
        public string PAY_MODE { get; set; }
        /// <summary>
        /// This is the only non-string field, a non-nullable DateTime, so a record whose date was
        /// never set holds DateTime.MinValue rather than null.
        /// </summary>
        public DateTime RECORD_DATE { get; set; }
        public string REQUEST_GUID { get; set; }
        public string RETURN_CODE { get; set; }
        public string SEARCH_RESULT_DESC { get; set; }
        public string SEARCH_RESULT_STATUS { get; set; }
        public string STORE_NO { get; set; }
        public string THREE_PLATFORM { get; set; }
        public string TRANS_DATE { get; set; }
        public string TRANS_REF_NO { get; set; }
        public string TRANS_TIME { get; set; }
    }
}
