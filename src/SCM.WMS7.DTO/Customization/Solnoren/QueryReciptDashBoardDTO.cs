/*
 * Holds one receipt line row for a receiving dashboard: receipt, SKU, address, expected and
 * received quantities, a warning and a row SERIAL_NUMBER.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class QueryReciptDashBoardDTO
    {
        public string ADDRESS_NAME { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string RD_UDF4 { get; set; }
        public string RD_UDF5 { get; set; }
        public string RD_UDF6 { get; set; }
        public string RD_UDF7 { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        /// <summary>
        /// SERIAL_NUMBER is a plain int, so an unset row shows as zero.
        /// </summary>
        public int SERIAL_NUMBER { get; set; }
        public string WARNING { get; set; }
        public string SKU_ID { get; set; }
    }
}
