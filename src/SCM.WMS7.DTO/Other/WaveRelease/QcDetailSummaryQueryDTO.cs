/*
 * One QC summary row: result, SKU property and status codes, each paired with a description
 * string, plus a temporary status code with no description.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.WaveRelease
{
    public class QcDetailSummaryQueryDTO
    {
        public string QC_RESULT_SC { get; set; }
        public string QC_RESULT_SC_DESCRIPTION { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_PROPERTY_DESCRIPTION { get; set; }
        public string STATUS_SC { get; set; }
        public string STATUS_SC_DESCRIPTION { get; set; }
        public string TEMP_STATUS_SC { get; set; }
    }
}
