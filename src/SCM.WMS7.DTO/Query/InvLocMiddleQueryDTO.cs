using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The inv_loc_middle row as the UI edits and lists it (registered against inv_loc_middle with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvLocMiddleQueryDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string ID { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOC { get; set; }
        public string LPN_PROPORTION { get; set; }
        public decimal? LPN_QTY { get; set; }
        public decimal OCCUPIED_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string YEAR_MONTH_DAY { get; set; }
    }
}
