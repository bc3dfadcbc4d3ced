/*
 * One QC confirmation line: QC and line ids, case, LPN, SKU, good and damaged quantities with a
 * reason, result, remark, completion flag and lot attributes.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Api.AmazonSpecialModel.FutilModel
{
    public class ForQcConfirmPara
    {
        public string CASE_ID { get; set; }
        /// <summary>
        /// Quantities arrive as strings, so arithmetic needs parsing first.
        /// </summary>
        public string DAMAGE_QTY { get; set; }
        public string DAMAGE_REASON { get; set; }
        public string GOOD_QTY { get; set; }
        public string IS_COMPLETE_QC { get; set; }
        public string LPN_ID { get; set; }
        public string QC_ID { get; set; }
        public string QC_LINE_ID { get; set; }
        public string QC_RESULT { get; set; }
        public string REMARK { get; set; }
        public string SKU_ID { get; set; }
        public LotAttributeDTO SKU_LOT { get; set; }
    }
}
