/*
 * Holds one charge line of a VAS charge as settable properties with no logic, filled as the class
 * summary describes.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A row of v_vas_charge_detail_list: registered against v_vas_charge_detail_list (RegisterOraModel), the DTO of its rows.</summary>
    public class VVasChargeDetailListQueryDTO
    {
        public string CHARGE_OBJECT_ID { get; set; }
        public decimal? CHARGE_QTY { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        /// <summary>
        /// IS_BYRATE and IS_TAX_INCLUDED are string flags. TOTAL_AMOUNT is carried as given and is
        /// not computed here from UNIT_PRICE, CHARGE_QTY or TAX_RATE.
        /// </summary>
        public string IS_BYRATE { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        /// <summary>
        /// LINE_ID, TAX_RATE, TOTAL_AMOUNT and UNIT_PRICE are non-nullable, so unset values are 0.
        /// CHARGE_QTY alone can be null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string RATE_ID { get; set; }
        public string TAX_CATEGORY { get; set; }
        public decimal TAX_RATE { get; set; }
        public decimal TOTAL_AMOUNT { get; set; }
        public decimal UNIT_PRICE { get; set; }
        public string VAS_CHARGE_ID { get; set; }
        public string VAS_CHARGE_UDF10 { get; set; }
        public string VAS_CHARGE_UDF11 { get; set; }
        public string VAS_CHARGE_UDF12 { get; set; }
        public string WH_ID { get; set; }
    }
}
