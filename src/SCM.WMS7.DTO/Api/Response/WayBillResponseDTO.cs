/*
 * Returns a waybill number together with a print id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Response
{
    public class WayBillResponseDTO
    {
        public string PrintId { get; set; }
        public string WayBillNo { get; set; }
    }
}
