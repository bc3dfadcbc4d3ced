using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class QcDetailQueryDTO
    {
        public decimal? DAMAGE_QTY { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? GOOD_QTY { get; set; }
        public decimal? GOOD_SKIP_QTY { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string LINE_IDS { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? QCD_QTY { get; set; }
        public string QCD_REMARK { get; set; }
        public decimal? QCD_SKIP_QTY { get; set; }
        public string QCD_UDF1 { get; set; }
        public string QCD_UDF10 { get; set; }
        public string QCD_UDF2 { get; set; }
        public string QCD_UDF3 { get; set; }
        public string QCD_UDF4 { get; set; }
        public string QCD_UDF5 { get; set; }
        public string QCD_UDF6 { get; set; }
        public string QC_ID { get; set; }
        public decimal? QC_PERCENTAGE { get; set; }
        public decimal? QC_QTY { get; set; }
        public decimal? QC_SKIP_QTY { get; set; }
        public string QC_STATUS_SC { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
        public string RECEIVED_ID { get; set; }
    }
}
