using SCM.WMS7.DTO.Exceptions;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class LocInvValid
    {
        public string CaseIds { get; set; }
        public decimal? InvOriginalQty { get; set; }
        public decimal? InvQty { get; set; }
        public decimal? LOC_REP_UNCONFIRM_QTY { get; set; }
        public Dictionary<string, LocSkuValid> LocSkuVaild { get; set; }
        public string LpnIds { get; set; }
        public SkuSummaryValid SkuSummary { get; set; }
        public decimal? UsedVolume { get; set; }
        public decimal? UsedWeight { get; set; }
    }
}
