/*
 * Holds an expected pick quantity together with its unit and one user field.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickPrintExpectPickInfoDTO
    {
        public decimal? SKU_EXPECT_QTY { get; set; }
        public string SOD_UDF19 { get; set; }
        public string UOM_ID { get; set; }
    }
}
