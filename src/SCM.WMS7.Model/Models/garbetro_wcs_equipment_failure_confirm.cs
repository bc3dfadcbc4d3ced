/*
 * Maps garbetro_wcs_equipment_failure_confirm rows through EF Core, keyed by ID, with every column
 * a string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table garbetro_wcs_equipment_failure_confirm: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("garbetro_wcs_equipment_failure_confirm")]
    public partial class garbetro_wcs_equipment_failure_confirm
    {
        public string EQUID { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// Like OCCUR_TIM_S, this is a string, so ordering or range filters compare text, not time
        /// values; for example "9" sorts after "10".
        /// </summary>
        public string OCCUR_TIM_E { get; set; }
        public string OCCUR_TIM_S { get; set; }
        public string REASO { get; set; }
        public string STATU { get; set; }
        public string TASK_ID { get; set; }
    }
}
