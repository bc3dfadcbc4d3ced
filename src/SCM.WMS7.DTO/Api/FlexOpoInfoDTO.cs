/*
 * Holds OPO item code, MPN, order and SMT strings, with two optional dates: the need date and the
 * requested ETA.
 */
using System;
namespace SCM.WMS7.DTO.Api
{
    public class FlexOpoInfoDTO
    {
        public string OPO_ITEM_CODE { get; set; }
        public string OPO_MPN { get; set; }
        public DateTime? OPO_NEED_DATE { get; set; }
        public string OPO_ORDER { get; set; }
        public DateTime? OPO_REQ_ETA { get; set; }
        public string OPO_SMT { get; set; }
    }
}
