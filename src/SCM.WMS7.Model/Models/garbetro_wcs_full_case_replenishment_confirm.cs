/*
 * Maps garbetro_wcs_full_case_replenishment_confirm rows through EF Core, keyed by ID, with the
 * audit dates as nullable DateTime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table garbetro_wcs_full_case_replenishment_confirm: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("garbetro_wcs_full_case_replenishment_confirm")]
    public partial class garbetro_wcs_full_case_replenishment_confirm
    {
        public string BOX_CODE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DET_ADDRE { get; set; }
        public string ERROR_CODE { get; set; }
        /// <summary>
        /// An ordinary column here; the key is ID, so Find and updates go by ID, not by GUID.
        /// </summary>
        public string GUID { get; set; }
        public string ID { get; set; }
        public string PAL_NO { get; set; }
        /// <summary>
        /// A string, unlike CREATED_DATE and UPDATED_DATE, so it is compared as text.
        /// </summary>
        public string SEND_DAT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
