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
    }
}
