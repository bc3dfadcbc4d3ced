/*
 * Records one operation log entry: business and operation ids, name, type, parameters, template,
 * status, log text, user and warehouse, with a nullable date.
 */
using System;
namespace SCM.WMS7.DTO.Other
{
    public class CreateOperationInfo
    {
        public string BUSSINESS_ID { get; set; }
        public DateTime? OPERATION_DATE { get; set; }
        public string OPERATION_ID { get; set; }
        public string OPERATION_LOG { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_PAR { get; set; }
        public string OPERATION_STATUS { get; set; }
        /// <summary>
        /// The status is kept twice, as OPERATION_STATUS text and as this int code, which defaults
        /// to zero; nothing here keeps the two in step.
        /// </summary>
        public int OPERATION_STATUS_CODE { get; set; }
        public string OPERATION_TEMPALATE { get; set; }
        public string OPERATION_TYPE { get; set; }
        public string OPERATION_USER { get; set; }
        public string OPERATION_USER_NAME { get; set; }
        public string WHOLE_LOG { get; set; }
        public string WH_ID { get; set; }
    }
}
