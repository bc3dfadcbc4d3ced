/*
 * Reads rows of the v_location_distinct_area view as keyless, untracked objects. Each row gives a
 * location with its area, zone, group, category, usage and flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_location_distinct_area: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_location_distinct_area")]
    public partial class v_location_distinct_area
    {
        public string AREA_ID { get; set; }
        public string LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_FLAG { get; set; }
        public string LOC_GROUP { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_TYPE_SC { get; set; }
        /// <summary>
        /// A non-nullable decimal here, whereas PASSAGE is nullable in the device task and move
        /// pick views, so values copied from those views need a null check.
        /// </summary>
        public decimal PASSAGE { get; set; }
        public string ZONE_ID { get; set; }
    }
}
