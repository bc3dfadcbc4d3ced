/*
 * Pairs a QC option ID with a SKU QC item result string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.ResponceResult.ByRule
{
    public class QcItemResult
    {
        public string QC_OPTION_ID { get; set; }
        public string SKU_QC_ITEM_ID_RESULT { get; set; }
    }
}
