/*
 * Maps rows of the wave_stockup_lpn_sampled_dtl table to objects keyed by WAVE_ID alone. A context
 * can therefore track only one row per wave, and inserting a second row for the same wave fails on
 * the key, whatever its LPN_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_stockup_lpn_sampled_dtl: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WAVE_ID))]
    [Table("wave_stockup_lpn_sampled_dtl")]
    public partial class wave_stockup_lpn_sampled_dtl
    {
        public string CONTAINER_TYPE { get; set; }
        public string IS_SAMPLED { get; set; }
        public string LOC_CONVERGE { get; set; }
        /// <summary>
        /// This is not part of the key, so two LPNs of one wave cannot both be stored under this
        /// mapping.
        /// </summary>
        public string LPN_ID { get; set; }
        public string SAMPLED_COLLECTION { get; set; }
        public string SAMPLED_RESULT { get; set; }
        public string WAVE_ID { get; set; }
    }
}
