/*
 * Maps owner_inv_setting_udf, one button-level step per GUID for the owner_inv_setting named by
 * INV_PS_GUID. It holds a step code and description, button and reverse-button names, a
 * visible-field column and a SEQ_NO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table owner_inv_setting_udf: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("owner_inv_setting_udf")]
    public partial class owner_inv_setting_udf
    {
        public string BUTTON_NAME { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// EXECUTE_STEP_CODE is a string, while the list table's EXECUTE_STEP_SC is an int.
        /// </summary>
        public string EXECUTE_STEP_CODE { get; set; }
        public string EXECUTE_STEP_DESCR { get; set; }
        public string GUID { get; set; }
        public string INV_PS_GUID { get; set; }
        public string REV_BUTTON_NAME { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string VISIBLE_FIELD { get; set; }
        public string WH_ID { get; set; }
    }
}
