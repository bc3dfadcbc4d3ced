/*
 * Links a waybill number to an area id and a grid port id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Mes
{
    public class WaybillAndPlatformDTO
    {
        public string AREA_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string GRID_PORT_ID { get; set; }
    }
}
