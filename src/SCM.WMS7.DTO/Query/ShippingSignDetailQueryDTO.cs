using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The shipping_sign_detail row as the UI edits and lists it (registered against shipping_sign_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ShippingSignDetailQueryDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string REMARK { get; set; }
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_SIGN_DETAIL_ID { get; set; }
        public decimal SIGN_NUM { get; set; }
        public decimal? SIGN_QTY { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
