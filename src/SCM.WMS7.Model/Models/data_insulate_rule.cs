/*
 * Maps data_insulate_rule rows keyed by GUID, so many rule rows can share one DI_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table data_insulate_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("data_insulate_rule")]
    public partial class data_insulate_rule
    {
        public string DI_ID { get; set; }
        public string FIELD { get; set; }
        public string GROUPS { get; set; }
        public string GUID { get; set; }
        public string LOGIC { get; set; }
        public string OBJ_VALUE { get; set; }
        public string QUERY_METHOD { get; set; }
        /// <summary>
        /// Non-nullable decimal, so a new rule defaults to 0, and OrderBy(r =&gt; r.SORTID) then
        /// places it before any positive value.
        /// </summary>
        public decimal SORTID { get; set; }
    }
}
