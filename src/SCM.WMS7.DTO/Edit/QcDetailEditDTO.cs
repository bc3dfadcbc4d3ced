using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QcDetailEditDTO
    {
        public decimal? DAMAGE_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? GOOD_QTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string LPN_ID { get; set; }
        public string QCD_REMARK { get; set; }
        public string QCD_UDF1 { get; set; }
        public string QCD_UDF3 { get; set; }
        public string QC_ID { get; set; }
        public string QC_RESULT_SC { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
