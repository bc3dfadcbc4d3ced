/*
 * Holds one SKU QC setting for an OWNER_ID, SKU_ID and WH_ID, with its detail rows nested in
 * Details.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuQcSettingEditDTO
    {
        /// <summary>
        /// Details has no initializer, so it is null until a caller assigns a list; check it before
        /// iterating.
        /// </summary>
        public List<SkuQcSettingDetailEditDTO> Details { get; set; }
        public string ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
