/*
 * Holds a quality record header: notice, produce, receipt, start and end dates, all nullable, plus
 * status, lot, team and machine text. The class keeps no ordering between START_DATE and END_DATE,
 * so any such rule sits with the code that fills it.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class LYQualityEditDTO
    {
        public DateTime? END_DATE { get; set; }
        public string FACTORY { get; set; }
        public string MACHINE_NUMBER { get; set; }
        public DateTime? NOTICE_DATE { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string PRODUCTION_TEAM { get; set; }
        public string PRODUCT_LOT { get; set; }
        public string QUALITY_ID { get; set; }
        public string QUALITY_STATUS_SC { get; set; }
        public string Q_UDF1 { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? START_DATE { get; set; }
    }
}
