/*
 * Maps owner_rp_setting_list, one execution step per GUID for the owner_rp_setting named by
 * ORPS_GUID. It holds an int step code, a description, a FRONT_STEP, a SEQ_NO and audit columns,
 * and header rows expose it through owner_rp_setting_lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table owner_rp_setting_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("owner_rp_setting_list")]
    public partial class owner_rp_setting_list
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXECUTE_STEP_DESCR { get; set; }
        public int EXECUTE_STEP_SC { get; set; }
        /// <summary>
        /// Unlike the op and inv step lists, this list has a FRONT_STEP column, held as a string.
        /// </summary>
        public string FRONT_STEP { get; set; }
        public string GUID { get; set; }
        public string ORPS_GUID { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
