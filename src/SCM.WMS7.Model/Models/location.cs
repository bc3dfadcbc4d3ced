/*
 * Maps the location table, one row per location keyed by the string LOC, and pairs it with
 * LocationQueryDTO through EfEntityToDtoMapping. It also nests the LOC_USAGE enum, whose names
 * LOC_USAGE_SC is read against, a FIELD_CODE class of column-name constants, and an
 * inv_lot_loc_lpn_case collection navigation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOC))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.LocationQueryDTO))]
    [Table("location")]
    public partial class location
    {
        public string AB_SIDE { get; set; }
        public string CAN_STORE { get; set; }
        public decimal? CAPACITY_VOLUME { get; set; }
        public decimal? CAPACITY_WEIGHT { get; set; }
        public string CARRIER_TYPE { get; set; }
        public string COLUMN { get; set; }
        public string DOUBLE_EXTENSION_RECORD { get; set; }
        public decimal? HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_LOSE_ID { get; set; }
        public string IS_MIXLOT { get; set; }
        public string IS_MIXSKU { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public decimal? LENGTH { get; set; }
        public string LEVEL { get; set; }
        /// <summary>
        /// Primary key: EF Core does not generate it, so a new location needs LOC set before Add.
        /// </summary>
        public string LOC { get; set; }
        public string LOCATION_UDF1 { get; set; }
        public string LOCATION_UDF10 { get; set; }
        public string LOCATION_UDF2 { get; set; }
        public string LOCATION_UDF3 { get; set; }
        public string LOCATION_UDF7 { get; set; }
        public string LOCATION_UDF9 { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_FLAG { get; set; }
        public string LOC_FLOOR { get; set; }
        public string LOC_GROUP { get; set; }
        public decimal? LOC_LEVEL { get; set; }
        public string LOC_NAME { get; set; }
        public string LOC_TEMPLATE_ID { get; set; }
        /// <summary>Not a column: the location usage codes of LOC_USAGE_SC, read by name (nameof(location.LOC_USAGE.PieceLoc)).</summary>
        public enum LOC_USAGE
        {
            /// <summary>
            /// Renaming a member changes the string that nameof yields, so LOC_USAGE_SC values
            /// stored under the old name would stop matching. Reordering changes only the numeric
            /// values 0, 1 and 2.
            /// </summary>
            CaseLoc,
            PieceLoc,
            CasePieceLoc,
        }
        /// <summary>
        /// Stored as text, so a PieceLoc location holds "PieceLoc". Comparing it in memory with
        /// nameof(location.LOC_USAGE.PieceLoc) through == is an ordinal, case-sensitive match.
        /// </summary>
        public string LOC_USAGE_SC { get; set; }
        public string LOC_VAILDATION { get; set; }
        public string LOGIC_LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public decimal? MAX_CASE_QTY { get; set; }
        public decimal? MAX_LOT_KINDS_QTY { get; set; }
        public decimal? MAX_LPN_QTY { get; set; }
        public decimal? MAX_QTY { get; set; }
        public int? MAX_SKUCLASS_KINDS_QTY { get; set; }
        public int? MAX_SKUGROUP_KINDS_QTY { get; set; }
        public decimal? MAX_SKU_KINDS_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PASSAGE { get; set; }
        public string PATH { get; set; }
        public string PICK_ZONE { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string PT_LOGICAL_LOC { get; set; }
        public string ROW { get; set; }
        public string STATUS { get; set; }
        public string STATUS_REASON { get; set; }
        public string STOP_STATUS { get; set; }
        public string TZ_UDF1 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// VOLUME is non-nullable and inserts 0 when unset, unlike the nullable CAPACITY_VOLUME.
        /// </summary>
        public decimal VOLUME { get; set; }
        public string WAVE_ID { get; set; }
        public string WAVE_STATUS_SC { get; set; }
        public decimal? WIDTH { get; set; }
        public string WORK_BENCH_NO { get; set; }
        public decimal Y_COORD { get; set; }
        public string ZONE_ID { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null. On a loaded row it stays empty unless the
        /// related rows are included or lazy-loaded, and virtual lets a lazy-loading proxy override
        /// it when that is enabled.
        /// </summary>
        public virtual List<inv_lot_loc_lpn_case> inv_lot_loc_lpn_case { get; set; } = new List<inv_lot_loc_lpn_case>();

        /// <summary>The column names, for building queries by name.</summary>
        public static class FIELD_CODE
        {
            /// <summary>
            /// Holds the same text as nameof(LOC). Renaming the property without changing this
            /// constant would make queries built from it name a column the entity no longer maps.
            /// </summary>
            public const string LOC = "LOC";
        }
    }
}
