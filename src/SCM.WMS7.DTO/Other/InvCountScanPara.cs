/*
 * Carries one scan during an inventory count: location, LPN and case, owner and SKU, receipt, lot
 * keys, dates, a quantity and thirty lot attributes.
 */
using SCM.WMS7.DTO.Enum;
using System;
namespace SCM.WMS7.DTO.Other
{
    public class InvCountScanPara
    {
        /// <summary>
        /// Udf is a single string; any structure inside it is up to the code that writes it.
        /// </summary>
        public string Udf { get; set; }
        public string caseid { get; set; }
        /// <summary>
        /// expiredate and producedate are nullable, so a scan may leave either date unset.
        /// </summary>
        public DateTime? expiredate { get; set; }
        public string externallot { get; set; }
        public string factorycode { get; set; }
        public string keylot { get; set; }
        /// <summary>
        /// lineId is nullable, so a scan need not point at an existing line.
        /// </summary>
        public decimal? lineId { get; set; }
        public string loc { get; set; }
        public string lot { get; set; }
        /// <summary>
        /// lotattr01 to lotattr25 are strings, lotattr26 and lotattr27 nullable dates, and
        /// lotattr28 to lotattr30 nullable decimals, so the slot decides the type a scanned value
        /// must be parsed to before it is set.
        /// </summary>
        public string lotattr01 { get; set; }
        public string lotattr02 { get; set; }
        public string lotattr03 { get; set; }
        public string lotattr04 { get; set; }
        public string lotattr05 { get; set; }
        public string lotattr06 { get; set; }
        public string lotattr07 { get; set; }
        public string lotattr08 { get; set; }
        public string lotattr09 { get; set; }
        public string lotattr10 { get; set; }
        public string lotattr11 { get; set; }
        public string lotattr12 { get; set; }
        public string lotattr13 { get; set; }
        public string lotattr14 { get; set; }
        public string lotattr15 { get; set; }
        public string lotattr16 { get; set; }
        public string lotattr17 { get; set; }
        public string lotattr18 { get; set; }
        public string lotattr19 { get; set; }
        public string lotattr20 { get; set; }
        public string lotattr21 { get; set; }
        public string lotattr22 { get; set; }
        public string lotattr23 { get; set; }
        public string lotattr24 { get; set; }
        public string lotattr25 { get; set; }
        public DateTime? lotattr26 { get; set; }
        public DateTime? lotattr27 { get; set; }
        public decimal? lotattr28 { get; set; }
        public decimal? lotattr29 { get; set; }
        public decimal? lotattr30 { get; set; }
        public string lpnId { get; set; }
        public string ownerid { get; set; }
        public DateTime? producedate { get; set; }
        /// <summary>
        /// qty is a non-nullable decimal, so a scan with no quantity reads as zero rather than null
        /// and cannot be told apart from a counted zero.
        /// </summary>
        public decimal qty { get; set; }
        public string receiptid { get; set; }
        public string skuid { get; set; }
        public string skuproperty { get; set; }
        public string storagelocation { get; set; }
        public string type { get; set; }
    }
}
