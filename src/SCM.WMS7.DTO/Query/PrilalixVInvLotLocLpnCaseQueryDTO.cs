/*
 * One case row identified by lot, location and LPN, with a GUID; it is declared in
 * SCM.WMS7.DTO.CustomsDeclaration.Prilalix, so callers must import that namespace.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Prilalix
{
    public class PrilalixVInvLotLocLpnCaseQueryDTO
    {
        public string CASE_ID { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
    }
}
