/*
 * Carries one system code entry: its type, code and value, descriptions in several languages, five
 * user-defined fields and audit data, plus owner, SKU, receipt and shipping-order fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SysCodeDetailQueryDTO
    {
        /// <summary>
        /// SEQ_NO is a non-nullable decimal, so an unset row reads 0 rather than null.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        /// <summary>
        /// SYS_CODE_DESCR_CH and SYS_CODE_DESCR_CN are separate properties; each is set on its own
        /// and neither copies the other.
        /// </summary>
        public string SYS_CODE_DESCR_CH { get; set; }
        public string SYS_CODE_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// Audit dates are nullable, so a row without them keeps null.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RESOURCE_KEY { get; set; }
        public string SCD_UDF1 { get; set; }
        public string SCD_UDF2 { get; set; }
        public string SCD_UDF3 { get; set; }
        public string SCD_UDF4 { get; set; }
        public string SCD_UDF5 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SYS_CODE { get; set; }
        public string SYS_CODE_DESCR_CN { get; set; }
        public string SYS_CODE_DESCR_EN { get; set; }
        public string SYS_CODE_VALUE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
