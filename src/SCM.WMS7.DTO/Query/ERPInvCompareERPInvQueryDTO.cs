using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The erp_inv_compare_erp_inv row as the UI edits and lists it (registered against erp_inv_compare_erp_inv with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ERPInvCompareERPInvQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
        public decimal ERP_INV_QTY { get; set; }
        public string FACTORY_CODE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STORAGE_LOCATION { get; set; }
    }
}
