/*
 * Holds one pick line as plain properties: quantities, a status, location fields, lot data in a
 * LotAttributeDTO, and five free UDF text slots. It has no logic of its own.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class PickInfo
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMS_NUMBER { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string GUID { get; set; }
        public string GUIDS { get; set; }
        public string GroupId { get; set; }
        public string IS_HB { get; set; }
        public string LOT_NUM { get; set; }
        public string LPN_PROPERTY { get; set; }
        /// <summary>
        /// The global:: qualifier makes this resolve to SCM.WMS7.DTO.Query.LotAttributeDTO whatever
        /// names are in scope. It stays null until set.
        /// </summary>
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO LotAttribute { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_LOC_SEQ { get; set; }
        public string PICK_LOC_TYPE { get; set; }
        /// <summary>
        /// PICK_QTY is non-nullable and reads 0 when unset, whereas ALLOCATED_QTY and PICK_STATUS
        /// stay null.
        /// </summary>
        public decimal PICK_QTY { get; set; }
        public decimal? PICK_STATUS { get; set; }
        public string PICK_TIPS { get; set; }
        /// <summary>
        /// These dates are DateTime?, but REC_DATE is a string, so comparing it with them needs
        /// parsing first.
        /// </summary>
        public DateTime? PRODUCE_DATE { get; set; }
        public string REC_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SN_NUM { get; set; }
        public string UNIT_ID { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF1 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF2 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF3 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF4 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF5 { get; set; }
    }
}
