/*
 * Carries one step row of an inventory setting, keyed by GUID and INV_PS_GUID, with button and
 * reverse-button names, a VISIBLE_FIELD string and an ordering number.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerInvSettingUdfEditDTO
    {
        public string BUTTON_NAME { get; set; }
        /// <summary>
        /// A non-nullable decimal, so an unset code reads 0, unlike the nullable SEQ_NO.
        /// </summary>
        public decimal EXECUTE_STEP_CODE { get; set; }
        public string EXECUTE_STEP_DESCR { get; set; }
        public string GUID { get; set; }
        public string INV_PS_GUID { get; set; }
        public string REV_BUTTON_NAME { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string VISIBLE_FIELD { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
