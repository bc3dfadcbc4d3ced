/*
 * Maps the keyless view v_manufacture_required_plan for EF Core as a read-only row shape with four
 * columns matched by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_manufacture_required_plan: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_manufacture_required_plan")]
    public partial class v_manufacture_required_plan
    {
        public string MANUFACTURE_ID { get; set; }
        public string MANUFACTURE_REQUIRED_ID { get; set; }
        /// <summary>
        /// Nullable, so ordering or filtering on it in C# has to deal with rows that carry no date.
        /// </summary>
        public DateTime? PLAN_CREATED_DATE { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
    }
}
