/*
 * Holds the planned and actual move quantities, both nullable, for one SKU of a move, together
 * with a GUID; the class declares no table or key attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models.TT.DALVAVEX
{
    public partial class inv_move_plan_detail
    {
        public decimal? ACTUAL_MOVE_QTY { get; set; }
        public string GUID { get; set; }
        public string MOVE_ID { get; set; }
        public decimal? PLAN_MOVE_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
