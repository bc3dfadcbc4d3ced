using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The abnormal_work_order row as the UI edits and lists it (registered against abnormal_work_order with AddModelDto in RegisterOraModel).
    /// </summary>
    public class AbnormalWorkOrderQueryDTO
    {
        public string ABNORMAL_STATUS_SC { get; set; }
        public string ABNORMAL_WORK_ORDER_ID { get; set; }
    }
}
