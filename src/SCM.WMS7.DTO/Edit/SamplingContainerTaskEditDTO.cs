/*
 * One sampling task on a container. It records the container ids, the customer, who did the
 * sampling and when it began and ended, cancel details and audit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SamplingContainerTaskEditDTO
    {
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_TASK_ID { get; set; }
        public string CANCELED_BY { get; set; }
        public DateTime? CANCELED_DATE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string IS_SAMPLING_DETAIL { get; set; }
        public string IS_VALUABLE { get; set; }
        public DateTime? SAMPLING_BEGIN_DATE { get; set; }
        public string SAMPLING_BY { get; set; }
        public DateTime? SAMPLING_END_DATE { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        /// <summary>
        /// A non-nullable int that defaults to 0, while every date in this type is nullable and
        /// stays null until it is set.
        /// </summary>
        public int STATUS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
