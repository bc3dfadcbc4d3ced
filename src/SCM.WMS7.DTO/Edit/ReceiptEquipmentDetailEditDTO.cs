/*
 * Carries one equipment line of a receipt: the equipment identity and description, quantities,
 * arrival data, packing, attachment markers, numbered UDF text fields and audit stamps, with no
 * logic of its own. LINE_ID, SEQ_NO and PACK_QTY are non-nullable decimals and read 0 when unset,
 * while the other quantity fields and the date fields are nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A receipt's equipment line as the code maps it onto receipt_equipment_detail (ReceiptEquipmentDetailService.Create, AddModelDto): it carries that table's columns.</summary>
    public class ReceiptEquipmentDetailEditDTO
    {
        public string EQIPMENT_STATUS { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public string EQUIPMENT_UDF1 { get; set; }
        public string EQUIPMENT_UDF2 { get; set; }
        public string EQUIPMENT_UDF3 { get; set; }
        public string EQUIPMENT_UDF4 { get; set; }
        public decimal LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? TOTAL_PACKAGE { get; set; }
        public string WH_ID { get; set; }
        public string EQUIPMENT_UDF10 { get; set; }
        public string EQUIPMENT_UDF5 { get; set; }
        public string EQUIPMENT_UDF6 { get; set; }
        public string EQUIPMENT_UDF7 { get; set; }
        public string EQUIPMENT_UDF8 { get; set; }
        /// <summary>
        /// This date is nullable, so a line with no recorded arrival holds null rather than
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? ACTUAL_ARRIVAL_DATE { get; set; }
        public string ARRIVAL_MODE { get; set; }
        public decimal? ARRIVED_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DEST_AREA_ID { get; set; }
        public string EQUIPMENT_DESC { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public decimal? EQUIPMENT_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string FILEID { get; set; }
        /// <summary>
        /// IS_ATTACHMENT is a string flag rather than a bool, and FILEID is a separate string. The
        /// class does not tie one to the other, so keeping them consistent is up to the caller.
        /// </summary>
        public string IS_ATTACHMENT { get; set; }
        public string PACK_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public string RELATEMANUAL { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
