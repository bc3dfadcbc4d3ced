using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The erp_inv_compare_detail row as the UI edits and lists it (registered against erp_inv_compare_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ERPInvCompareDetailQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public decimal ERP_INV_QTY { get; set; }
        public string FACTORY_CODE { get; set; }
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public DateTime? SYNC_DATE { get; set; }
        public decimal WMS_INV_QTY { get; set; }
    }
}
