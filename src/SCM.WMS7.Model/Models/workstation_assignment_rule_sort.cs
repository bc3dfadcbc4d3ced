/*
 * Maps one sort row of a workstation assignment rule line, keyed by a GUID from
 * CommonMethod.GenerateGUID. WS_ASSIGNMENT_RULE_ID and LINE_ID name the row's line. EXECUTE_SEQ_NO
 * orders the rows and is 1 or 2 when built by GenerateDetailSort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table workstation_assignment_rule_sort: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("workstation_assignment_rule_sort")]
    public partial class workstation_assignment_rule_sort
    {
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string WS_ASSIGNMENT_RULE_ID { get; set; }
        public string FIELD { get; set; }
        public string SORT_SC { get; set; }
        public decimal? EXECUTE_SEQ_NO { get; set; }
    }
}
