using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SaveInvCountDetailEditDTO
    {
        public string CASE_ID { get; set; }
        public decimal COUNT_QTY { get; set; }
        public decimal DIFF_QTY { get; set; }
        public string IC_DUDF1 { get; set; }
        public string IC_DUDF10 { get; set; }
        public string IC_DUDF2 { get; set; }
        public string IC_DUDF3 { get; set; }
        public string IC_DUDF4 { get; set; }
        public string IC_DUDF5 { get; set; }
        public string IC_DUDF6 { get; set; }
        public string IC_DUDF7 { get; set; }
        public string IC_DUDF8 { get; set; }
        public string IC_DUDF9 { get; set; }
        public string INVCOUNT_DETAIL_TYPE { get; set; }
        public string INVCOUNT_ID { get; set; }
        public decimal INV_QTY { get; set; }
        public string IS_DIFF { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public int INVCOUNT_STATUS_SC { get; set; }
        public string IS_ADD { get; set; }
        public string IS_WITHOUT_OVERAGE { get; set; }
    }
}
