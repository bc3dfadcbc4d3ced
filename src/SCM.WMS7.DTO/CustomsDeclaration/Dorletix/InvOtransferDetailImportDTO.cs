/*
 * Flat row of import fields, all strings except two nullable decimal weights, so dates, times and
 * moisture come in as text.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Dorletix
{
    public class InvOtransferDetailImportDTO
    {
        public string BaleNo { get; set; }
        /// <summary>
        /// Nullable decimal, unlike the string fields around it; InvoiceWeight is the only other
        /// numeric field.
        /// </summary>
        public decimal? DorletixGrossWeight { get; set; }
        public string DorletixLOT_ATTR04 { get; set; }
        public string DorletixLOT_ATTR05 { get; set; }
        public string DorletixLOT_ATTR06 { get; set; }
        public string DorletixLOT_ATTR07 { get; set; }
        public string DorletixLOT_ATTR08 { get; set; }
        public string DorletixLOT_ATTR10 { get; set; }
        public string DorletixLOT_ATTR11 { get; set; }
        /// <summary>
        /// Held as text, like ProductionDate, so nothing in this class parses it into a time.
        /// </summary>
        public string DorletixTime { get; set; }
        public decimal? InvoiceWeight { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string MaterialNo { get; set; }
        public string Moisture { get; set; }
        /// <summary>
        /// Kept next to MaterialNo as a separate string; this class does not link the two.
        /// </summary>
        public string NewMaterialNo { get; set; }
        public string ProcessOrder { get; set; }
        public string ProductionDate { get; set; }
        public string ProductionLine { get; set; }
        public string UsageDecision { get; set; }
    }
}
