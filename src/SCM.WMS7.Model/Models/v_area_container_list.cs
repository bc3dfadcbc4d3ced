/*
 * Reads rows of the v_area_container_list view as keyless, untracked objects describing one
 * container with its area, type, volume figures and customer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_area_container_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_area_container_list")]
    public partial class v_area_container_list
    {
        public string AREA { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public decimal? CONTAINER_VOLUME_LIMIT { get; set; }
        public decimal? CONTAINER_V_L_COEFFICIENT { get; set; }
        public string CUSTOMER_ID { get; set; }
        /// <summary>
        /// Held as a string, not a bool, so callers compare it against whatever text the view
        /// stores.
        /// </summary>
        public string IS_ACTIVE { get; set; }
    }
}
