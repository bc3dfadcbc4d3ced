using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// An assembly_putaway_detail row as the search answers it: filled from the table by GetAssemblyPutawayDetailQueryDto (GetQueryModeList&lt;assembly_putaway_detail, AssemblyPutawayDetailQueryDTO&gt;), so it carries the table's columns; AssemblyService.10's putaway also takes it as a search form over assembly_detail (GetSqlWhereByModel), so its numbers are nullable and an unset one adds no condition.
    /// </summary>
    public class AssemblyPutawayDetailQueryDTO
    {
        public decimal? ASSEMBLY_DETAIL_NUM { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public string ASSEMBLY_PICK_ID { get; set; }
        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PT_STATUS_SC { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
