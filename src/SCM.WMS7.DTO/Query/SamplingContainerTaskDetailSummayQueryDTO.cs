/*
 * Summarises one sampling task in a container: the customer, case and piece quantities, whether
 * the task has differences, and its status.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SamplingContainerTaskDetailSummayQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// A non-nullable int, while the piece quantities are nullable decimals.
        /// SAMPLING_TASK_HAS_DIFF is false and STATUS is 0 unless set.
        /// </summary>
        public int SAMPLING_CASE_CASE_QTY { get; set; }
        public decimal? SAMPLING_CASE_PIECE_QTY { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public decimal? SAMPLING_PIECE_PIECE_QTY { get; set; }
        public bool SAMPLING_TASK_HAS_DIFF { get; set; }
        public string SAMPLING_TASK_ID { get; set; }
        public int STATUS { get; set; }
    }
}
