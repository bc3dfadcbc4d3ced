using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The vas_class_type row as the UI edits and lists it (registered against vas_class_type with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VasClassTypeEditDTO
    {
        public string FROM_LOT_ATTRIBUTE { get; set; }
        public string FROM_LOT_ATTRIBUTE_NAME { get; set; }
        public string GROUP_ID { get; set; }
        public decimal SEQ_NO { get; set; }
        public string TO_LOT_ATTRIBUTE { get; set; }
        public string TO_LOT_ATTRIBUTE_NAME { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_WORK_NAME { get; set; }
    }
}
