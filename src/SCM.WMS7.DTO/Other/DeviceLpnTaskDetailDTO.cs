/*
 * One device task detail line: source and target location, LPN and case, SKU, lot, quantities,
 * group id and order references.
 */
namespace SCM.WMS7.DTO.Other
{
    public class DeviceLpnTaskDetailDTO
    {
        public string BUOM { get; set; }
        public string CASE_ID { get; set; }
        public string DETAIL_ID { get; set; }
        public decimal? DETAIL_LINE_ID { get; set; }
        public string DITD_UDF1 { get; set; }
        public string GroupId { get; set; }
        /// <summary>
        /// LOC and Loc, LPN and Lpn, TO_LOC and ToLoc are separate properties because C# names are
        /// case-sensitive; setting one never changes the other, so each of a pair must be filled on
        /// its own.
        /// </summary>
        public string LOC { get; set; }
        public string LPN { get; set; }
        public string LPN_ID { get; set; }
        public string Loc { get; set; }
        public string Lot { get; set; }
        public string Lpn { get; set; }
        public string MoveCode { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PackQty { get; set; }
        public decimal? Qty { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string Sku { get; set; }
        public string SrcLineNo { get; set; }
        /// <summary>
        /// TASK_QTY is non-nullable and reads as zero when unset, while Qty and PackQty stay null.
        /// </summary>
        public decimal TASK_QTY { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public bool Tips { get; set; }
        public string ToLoc { get; set; }
    }
}
