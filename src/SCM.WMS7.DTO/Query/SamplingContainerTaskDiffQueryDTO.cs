/*
 * One recorded difference from a sampling task, keyed by GUID. It holds the SKU and barcode, the
 * difference quantity, a reason, a status and a sampling type.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SamplingContainerTaskDiffQueryDTO
    {
        public string GUID { get; set; }
        public string SAMPLING_DIFF_REASON { get; set; }
        public string OWNER_ID { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        /// <summary>
        /// Non-nullable, so an unset row reads 0, the same as no difference.
        /// </summary>
        public decimal SAMPLING_DIFF_QTY { get; set; }
        public string SAMPLING_DIFF_STATUS { get; set; }
        public string SAMPLING_TASK_ID { get; set; }
        public string SAMPLING_TYPE { get; set; }
        public string SKU_BARCODE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
