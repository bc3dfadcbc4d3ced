/*
 * Carries a disassembly order header for editing: the SKU being disassembled with its owner and
 * quantity, the locations and mode, the status, external and OMS links, the production line, the
 * required date, and its BOM component lines in DETAILS.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class DisassemblyOrderEditDTO
    {
        /// <summary>
        /// Holds DisassemblyBomDetailEditDTO lines and is null until assigned, so readers must
        /// handle a missing list as well as an empty one.
        /// </summary>
        public List<DisassemblyBomDetailEditDTO> DETAILS { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string DISASSEMBLY_LOC { get; set; }
        public string DISASSEMBLY_MODE { get; set; }
        public string DISASSEMBLY_PUTAWAY_LOC { get; set; }
        /// <summary>
        /// Nullable, as is OMS_LINE_ID, so an omitted quantity stays null instead of turning into
        /// 0.
        /// </summary>
        public decimal? DISASSEMBLY_QTY { get; set; }
        public string DISASSEMBLY_STATUS { get; set; }
        public string DISASSEMBLY_UDF1 { get; set; }
        public string DISASSEMBLY_UDF2 { get; set; }
        public string EXTERNAL_DISASSEMBLY_ID { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        public decimal? OMS_LINE_ID { get; set; }
        public string OMS_ORDER_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public DateTime? REQUIRE_DISASSEMBLY_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
