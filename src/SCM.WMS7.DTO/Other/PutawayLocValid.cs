/*
 * Collects one location's facts for judging it as a putaway target: current case, LPN and item
 * counts, quantity, volume and weight against its maximum, the SKUs, groups, classes and key lots
 * already there, current inventory rows, zone locations and the location record, plus a status and
 * log text.
 */
using SCM.WMS7.DTO.BasicQuery;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PutawayLocValid
    {
        public string LOC { get; set; }
        public int LOC_CASE_COUNT { get; set; }
        public decimal LOC_COUNT { get; set; }
        public List<string> LOC_GROUP_LIST { get; set; }
        public List<string> LOC_KEY_LOT_LIST { get; set; }
        public int LOC_LPN_COUNT { get; set; }
        public string LOC_LPN_TYPE { get; set; }
        public decimal LOC_MAX_QTY { get; set; }
        public decimal LOC_QTY { get; set; }
        /// <summary>
        /// LOC_REP_UNCONFIRM_QTY is the only nullable quantity here; the other counts and
        /// quantities read 0 when unset.
        /// </summary>
        public decimal? LOC_REP_UNCONFIRM_QTY { get; set; }
        public List<string> LOC_SKU_CLASS_LIST { get; set; }
        public List<string> LOC_SKU_GROUP_LIST { get; set; }
        public List<string> LOC_SKU_LIST { get; set; }
        public Dictionary<string, PutawayLocSkuValid> LOC_SKU_VAILD { get; set; }
        public decimal LOC_VOLUME { get; set; }
        public decimal LOC_WEIGHT { get; set; }
        public string LOG { get; set; }
        public List<VInvLotLocLpnCaseQueryDTO> NOW_LOC_INV_DATAS { get; set; }
        public string STATUS { get; set; }
        public List<string> ZONE_LOCS { get; set; }
        public LocationEditDTO location { get; set; }
    }
}
