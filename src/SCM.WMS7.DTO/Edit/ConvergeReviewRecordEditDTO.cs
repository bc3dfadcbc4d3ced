/*
 * Records one converge review scan: the crate, the converge location, the shipping container, the
 * user, and nullable record and scan times.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class ConvergeReviewRecordEditDTO
    {
        public string CRATE_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public DateTime? RECORD_DATE { get; set; }
        public DateTime? SCAN_DATE { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
