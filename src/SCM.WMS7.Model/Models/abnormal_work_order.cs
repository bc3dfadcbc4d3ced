/*
 * Maps one abnormal work order keyed by ABNORMAL_WORK_ORDER_ID, recording its source and related
 * ids, reason, escalation, processing and status code; the EfEntityToDtoMapping attribute links it
 * to AbnormalWorkOrderQueryDTO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table abnormal_work_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ABNORMAL_WORK_ORDER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.AbnormalWorkOrderQueryDTO))]
    [Table("abnormal_work_order")]
    public partial class abnormal_work_order
    {
        public string ABNORMAL_ESCALATION_BY { get; set; }
        /// <summary>
        /// The escalation date and the actual process date are nullable, so null means that no date
        /// was recorded for that step.
        /// </summary>
        public DateTime? ABNORMAL_ESCALATION_DATE { get; set; }
        public string ABNORMAL_REASON { get; set; }
        public string ABNORMAL_SOURCE { get; set; }
        /// <summary>
        /// ABNORMAL_STATUS_SC is a string code, kept apart from the int STATUS rows in
        /// abnormal_work_order_status.
        /// </summary>
        public string ABNORMAL_STATUS_SC { get; set; }
        public string ABNORMAL_WORK_ORDER_ID { get; set; }
        public DateTime? ACTUAL_PROCESS_DATE { get; set; }
        public string AO_UDF1 { get; set; }
        public string ASSOCIATED_ID { get; set; }
        public string BUSINESS_MODULE { get; set; }
        public string FILE { get; set; }
        public string PROCESS_BY { get; set; }
        public string PROCESS_DESC { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SOURCE_EXTERNAL_ID { get; set; }
        public string SOURCE_ORDER_ID { get; set; }
    }
}
