/*
 * Describes one serial intercept for an owner's SKU: a SERIAL_NO with BEGIN_SERIAL_NO and
 * END_SERIAL_NO bounds, the intercept type and order, status, sync flag, and who raised it and
 * when.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialInterceptEditDTO
    {
        public string BEGIN_SERIAL_NO { get; set; }
        public string END_SERIAL_NO { get; set; }
        public string GUID { get; set; }
        public string INTERCEPT_TYPE_SC { get; set; }
        public string IS_SYNC_FLG { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// STATUS is a string here, not an int as it is in the container DTOs.
        /// </summary>
        public string STATUS { get; set; }
        public string LOGISTICS_CENTER { get; set; }
        public DateTime? INTERCEPT_DATE { get; set; }
        public string INTERCEPT_ORDER_ID { get; set; }
        public string IS_INTERCEPT { get; set; }
        public string OPERATOR_BY { get; set; }
    }
}
