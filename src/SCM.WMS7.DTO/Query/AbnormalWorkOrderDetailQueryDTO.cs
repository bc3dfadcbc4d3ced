using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The abnormal_work_order_detail row as the UI edits and lists it (registered against abnormal_work_order_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class AbnormalWorkOrderDetailQueryDTO
    {
        public string ABNORMAL_WORK_ORDER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string ABNORMAL_OBJECT { get; set; }
        public string ABNORMAL_OBJECT_ID { get; set; }
        public string ABNORMAL_OBJECT_NAME { get; set; }
        public decimal? ABNORMAL_QTY { get; set; }
        public string AOD_UDF1 { get; set; }
        public string AOD_UDF2 { get; set; }
        public string AOD_UDF3 { get; set; }
        public string AOD_UDF4 { get; set; }
        public string AOD_UDF5 { get; set; }
        public string AOD_UDF6 { get; set; }
        public string FILE { get; set; }
        public string GUID { get; set; }
    }
}
