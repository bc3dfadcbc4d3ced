/*
 * Groups shipping containers under one converge location task, with their ids, untyped info
 * objects, a count and a review status text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerLocConvergeTaskGroupDTO
    {
        public string LOC_CONVERGE { get; set; }
        public string LOC_CONVERGE_TASK_ID { get; set; }
        public string REVIEW_STATUS_DESC { get; set; }
        public string SCONTAINER_UDF7 { get; set; }
        public List<string> SHIPPING_CONTAINER_ID_LIST { get; set; }
        public List<object> SHIPPING_CONTAINER_INFO_LIST { get; set; }
        /// <summary>
        /// This count is set on its own, so nothing here keeps it equal to the id list's Count.
        /// </summary>
        public int SHIPPING_CONTAINER_QTY { get; set; }
    }
}
