/*
 * Loading summary for an order line: its counts, weight and volume with their units, and its item
 * lines.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Mobile.API
{
    public class OrLineByWmsLoadingDTO
    {
        public decimal ORL_COUNT { get; set; }
        public decimal PACKAGE_COUNT { get; set; }
        public string PACKAGE_COUNT_UOM { get; set; }
        public string PACKAGE_REMARK { get; set; }
        /// <summary>
        /// VOLUME is nullable while WEIGHT is not, so a missing weight reads as 0.
        /// </summary>
        public decimal? VOLUME { get; set; }
        public string VOLUME_UOM { get; set; }
        public decimal WEIGHT { get; set; }
        public string WEIGHT_UOM { get; set; }
        public List<OrLineItemByWmsLoadingDTO> or_line_item { get; set; }
    }
}
