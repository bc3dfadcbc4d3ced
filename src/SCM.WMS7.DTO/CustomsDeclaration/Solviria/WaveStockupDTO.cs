/*
 * Carries an area id, EeternalOrderId2, a trailer number and a waybill number as four strings that
 * default to null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class WaveStockupDTO
    {
        public string AreaId { get; set; }
        public string EeternalOrderId2 { get; set; }
        public string TrailerNumber { get; set; }
        public string WaybillNo { get; set; }
    }
}
