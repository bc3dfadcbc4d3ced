using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The serial_intercept row as the UI edits and lists it (registered against serial_intercept with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SerialInterceptQueryDTO
    {
        public string GUID { get; set; }
        public DateTime? INTERCEPT_DATE { get; set; }
        public string INTERCEPT_ORDER_ID { get; set; }
        public string INTERCEPT_TYPE_SC { get; set; }
        public string IS_INTERCEPT { get; set; }
        public string OPERATOR_BY { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string STATUS { get; set; }
    }
}
