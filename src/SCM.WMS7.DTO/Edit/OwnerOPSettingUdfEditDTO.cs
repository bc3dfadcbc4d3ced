/*
 * Carries one step row for an OOPS_GUID setting with button and reverse-button names, a
 * CHECK_FUNCTION string, completion and part status strings and an IS_AUTO_EXECUTE string flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerOPSettingUdfEditDTO
    {
        public string BUTTON_NAME { get; set; }
        /// <summary>
        /// A non-nullable decimal, so an unset code reads 0.
        /// </summary>
        public decimal EXECUTE_STEP_CODE { get; set; }
        public string EXECUTE_STEP_DESCR { get; set; }
        public string GUID { get; set; }
        public string OOPS_GUID { get; set; }
        public string REV_BUTTON_NAME { get; set; }
        public string CHECK_FUNCTION { get; set; }
        public string COMPLETE_STATUS { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_AUTO_EXECUTE { get; set; }
        public string PART_STATUS { get; set; }
        public string WH_ID { get; set; }
    }
}
