/*
 * One item within a loaded order line: its dimensions, weight, volume, count and user fields 6 to
 * 10.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Mobile.API
{
    public class OrLineItemByWmsLoadingDTO
    {
        /// <summary>
        /// Dimensions, weight and volume are nullable, so unmeasured values stay null; ORL_COUNT is
        /// not nullable and defaults to 0.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public string ITEM_ID { get; set; }
        public decimal? LENGTH { get; set; }
        public string OLI_UDF10 { get; set; }
        public string OLI_UDF6 { get; set; }
        public string OLI_UDF7 { get; set; }
        public string OLI_UDF8 { get; set; }
        public string OLI_UDF9 { get; set; }
        public decimal? OLI_VOLUME { get; set; }
        public decimal? OLI_WEIGHT { get; set; }
        public decimal ORL_COUNT { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
