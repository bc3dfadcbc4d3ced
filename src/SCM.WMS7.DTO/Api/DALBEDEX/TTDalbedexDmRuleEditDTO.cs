/*
 * Carries one rule for editing: name, active flag, date window, shop, order source, type, quantity
 * and order amount floor, with its VAS charge detail lines.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DALBEDEX
{
    public class TTDalbedexDmRuleEditDTO
    {
        public List<VasChargeDetailEditDTO> DetailList { get; set; }
        public string RULE_ID { get; set; }
        public string DM_NAME { get; set; }
        public DateTime? END_DATE { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? ORDER_AMOUNT_FLOOR { get; set; }
        /// <summary>
        /// QTY is non-nullable and defaults to 0, while ORDER_AMOUNT_FLOOR and both dates may be
        /// null.
        /// </summary>
        public decimal QTY { get; set; }
        public string SHIPPING_ORDER_SOURCE_SC { get; set; }
        public string SHOP_CODE { get; set; }
        public DateTime? START_DATE { get; set; }
        public string TYPE_SC { get; set; }
    }
}
