/*
 * Pairs a QcId and a list of decimal line ids with one LotAttributeEditDTO; the list stays null
 * unless assigned.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Command.CCInventory
{
    public class QcDetailModifyLot
    {
        public List<decimal> LineIds { get; set; }
        public LotAttributeEditDTO LotAttribute { get; set; }
        public string QcId { get; set; }
    }
}
