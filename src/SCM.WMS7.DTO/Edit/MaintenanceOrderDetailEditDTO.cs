/*
 * Holds one maintenance order line: location, lot, LPN, SKU and quantities, the measures and
 * results recorded, and a list of InvData rows from the Other namespace.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MaintenanceOrderDetailEditDTO
    {
        public string CASE_ID { get; set; }
        public string EXIST_ISSUES { get; set; }
        /// <summary>
        /// InvData is typed with its full namespace, SCM.WMS7.DTO.Other, because only the Edit
        /// namespace is in scope here. The list is null until assigned.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.MaintenanceOrderInvDataDTO> InvData { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string MAINTENANCE_MEASURES_SC { get; set; }
        public string MAINTENANCE_METHOD_SC { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        public decimal? MAINTENANCE_QTY { get; set; }
        public string MAINTENANCE_RESULT_SC { get; set; }
        public string MOD_REMARK { get; set; }
        public string MAINTENANCE_ITEM { get; set; }
        public decimal? ORIGINAL_INV_QTY { get; set; }
        /// <summary>
        /// The status is a non-nullable int, so an omitted status binds 0, whereas the quantities
        /// are nullable and stay null.
        /// </summary>
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        public string KEY_LOT { get; set; }
        public string MAINTENANCE_BY { get; set; }
        public DateTime? MAINTENANCE_DATE { get; set; }
        public string SKU_ID { get; set; }
    }
}
