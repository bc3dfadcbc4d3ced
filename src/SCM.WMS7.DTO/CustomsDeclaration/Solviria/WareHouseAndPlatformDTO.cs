/*
 * Holds area, grid port, wave and GUID strings plus three UDF fields; SEQ_NO is a non-nullable
 * decimal, so it reads 0 when never set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class WareHouseAndPlatformDTO
    {
        public string AREA_ID { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string GUID { get; set; }
        public string WAVE_ID { get; set; }
        public string WAVE_UDF1 { get; set; }
        public string WPTCS_UDF1 { get; set; }
        public string WPTCS_UDF3 { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
