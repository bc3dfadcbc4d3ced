/*
 * Records an LPN, a reason and a non-nullable QTY that reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QC
{
    public class QcDamageInfo
    {
        public decimal QTY { get; set; }
        public string LPN_ID { get; set; }
        public string REASON { get; set; }
    }
}
