/*
 * Records the maintenance status of one owner's SKU and who audited it and when.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class SkuMaintenanceQueryDTO
    {
        public string AUDITED_BY { get; set; }
        public DateTime? AUDITED_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public int SKU_MAINTENANCE_STATUS_SC { get; set; }
    }
}
