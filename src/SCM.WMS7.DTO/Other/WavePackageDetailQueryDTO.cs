/*
 * Describes one carton in a wave package: carton number, status, weight and quantities, SKU and
 * owner, and the shipping order and pack ids it covers.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WavePackageDetailQueryDTO
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_QTY { get; set; }
        public string CARTON_STATUS { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Both lists are null until assigned, so check before iterating.
        /// </summary>
        public List<string> SHIPPING_OREDER_IDS { get; set; }
        public List<string> SHIPPING_PACK_IDS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? TOTAL_CARTON_QTY { get; set; }
    }
}
