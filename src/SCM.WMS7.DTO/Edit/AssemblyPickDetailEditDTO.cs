/*
 * Carries one pick line of an assembly order: allocated, picked and assembled quantities, the
 * source stock (location, LPN, case, lot) and its TO_ destination, plus handover state and task
 * flags. Because values are matched by name, each property, HAVDOVER_QTY included, has to keep the
 * column's exact spelling.
 */
using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// A pick line of assembly_pick_detail (registered with it by AddModelDto): ConfirmPick matches its values, by name, against the order's pick lines (GetSqlWhereByModel&lt;AssemblyPickDetailEditDTO, assembly_pick_detail&gt;), so it carries the table's columns.
    /// </summary>
    public class AssemblyPickDetailEditDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string AMD_UDF1 { get; set; }
        public string AMD_UDF6 { get; set; }
        public decimal? ASSEMBLED_QTY { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public string ASSEMBLY_PICK_ID { get; set; }
        public string ASSEMBLY_STATUS { get; set; }
        public string CASE_ID { get; set; }
        /// <summary>
        /// Non-nullable, as is HAVDOVER_QTY, so a line built without them holds 0 rather than null,
        /// unlike the nullable quantities above.
        /// </summary>
        public int HANDOVER_STATUS_SC { get; set; }
        public decimal HAVDOVER_QTY { get; set; }
        public string IS_CONSUMABLES_OVER_ALLOCATE { get; set; }
        public string IS_GENERATED_TASK { get; set; }
        public string KEY_LOT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STOCKUP_GUID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
