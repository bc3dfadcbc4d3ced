using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The wave_pick_task_customer_loc_cg row as the UI edits and lists it (registered against wave_pick_task_customer_loc_cg with AddModelDto in RegisterOraModel).
    /// </summary>
    public class WavePickTaskCustomerLocCgQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ALLOCATION_COMPLETED { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string PICK_MODE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public int STATUS { get; set; }
        public decimal VOLUME { get; set; }
        public string WAVE_ID { get; set; }
    }
}
