using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_hold_detail: a hold's unhold lines, as InvHoldService.SaveInvHoldDetail maps InvHoldDetailEditDTO onto them (InvFunction sets the unhold quantity, user, date, reason and sync flag).</summary>
    [PrimaryKey(nameof(HOLD_ID), nameof(LINE_ID))]
    [Table("inv_hold_detail")]
    public partial class inv_hold_detail
    {
        public string HOLD_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public decimal? LINE_ID { get; set; }
        public string UNHOLD_BY { get; set; }
        public DateTime? UNHOLD_DATE { get; set; }
        public decimal? UNHOLD_QTY { get; set; }
        public string UNHOLD_REASON_DESCR { get; set; }
        public string UNHOLD_REASON_SC { get; set; }
    }
}
