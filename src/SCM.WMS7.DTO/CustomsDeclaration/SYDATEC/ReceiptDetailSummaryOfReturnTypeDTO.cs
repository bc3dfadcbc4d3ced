/*
 * Summary of one return receipt line: SKU, case and inner case ids, a pack id and two unit ids,
 * lot attributes, and nullable expected, received and rejected quantities.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SYDATEC
{
    public class ReceiptDetailSummaryOfReturnTypeDTO
    {
        public string CASE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public LotAttributeEditDTO LOT { get; set; }
        public string PACK_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal? REJECTED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string UOM_ID { get; set; }
        public string INNER_CASE_ID { get; set; }
        /// <summary>
        /// Held as its own field; nothing here derives it from EXPECTED_QTY and RECEIVED_QTY.
        /// </summary>
        public decimal? UNRECEIVED_QTY { get; set; }
    }
}
