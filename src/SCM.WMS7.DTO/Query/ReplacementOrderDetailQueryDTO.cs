using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The replacement_order_detail row as the UI edits and lists it (registered against replacement_order_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReplacementOrderDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        public string REPLACEMENT_TYPE { get; set; }
        public string RORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORDER_FLAG { get; set; }
        public string ORDER_TYPE { get; set; }
    }
}
