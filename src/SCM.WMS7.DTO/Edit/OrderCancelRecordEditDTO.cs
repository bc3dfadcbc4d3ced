using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The order_cancel_record row as the UI edits and lists it (registered against order_cancel_record with AddModelDto in RegisterOraModel).
    /// </summary>
    public class OrderCancelRecordEditDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string GUID { get; set; }
        public string OCR_UDF10 { get; set; }
        public string OCR_UDF9 { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string RECORD_TYPE { get; set; }
    }
}
