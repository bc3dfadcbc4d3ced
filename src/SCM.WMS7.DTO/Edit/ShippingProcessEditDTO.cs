/*
 * Holds an order's process settings and state: the IS_ORDER flags for each optional step, the
 * operation flow, the last status, the step code, OOPS_GUID and update stamps. It also holds
 * ShippingStatusList, a list of StatusBar items from SCM.WMS7.DTO.Other.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>An order's process row: SplitAndCloseOfShippingOrder maps it onto the shipping_process it saves (AutoMapperTool.Map&lt;ShippingProcessEditDTO, shipping_process&gt;), so it carries the table's columns.</summary>
    public class ShippingProcessEditDTO
    {
        public string IS_ORDER_STOCKUP { get; set; }
        public string IS_ORDER_WAVE { get; set; }
        public string IS_ORDER_WAVE_AFTER_ALLOCATE { get; set; }
        /// <summary>
        /// ORDER_ID and SHIPPING_ORDER_ID (below) are two separate members, so setting one leaves
        /// the other null.
        /// </summary>
        public string ORDER_ID { get; set; }
        public string ORDER_OPERATION_FLOW { get; set; }
        /// <summary>
        /// ShippingStatusList is null until assigned. LAST_STATUS below is a non-nullable int that
        /// reads 0 when unset.
        /// </summary>
        public List<StatusBar> ShippingStatusList { get; set; }
        public string WH_ID { get; set; }
        public string IS_ORDER_HANDOVER { get; set; }
        public string IS_ORDER_LOADING { get; set; }
        public string IS_ORDER_REVIEW { get; set; }
        public string IS_ORDER_WEIGHT { get; set; }
        public int LAST_STATUS { get; set; }
        public string OOPS_GUID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string STEP_CODE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
