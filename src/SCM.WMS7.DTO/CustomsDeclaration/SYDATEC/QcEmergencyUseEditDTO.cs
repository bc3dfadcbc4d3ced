/*
 * Emergency-use edit for one QC id and SKU that names several lines in LINE_IDS, with a damage
 * reason code, lot fields, expected quantity and remark.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SYDATEC
{
    public class QcEmergencyUseEditDTO
    {
        public string DAMAGE_REASON_SC { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal[] LINE_IDS { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string QC_ID { get; set; }
        public string REMARK { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
