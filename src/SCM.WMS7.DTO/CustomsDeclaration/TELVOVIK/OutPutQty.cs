/*
 * Holds one output record: item code and name, line, quantity and finisher, with nullable creation
 * and completion times.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TELVOVIK
{
    public class OutPutQty
    {
        public DateTime? CREATEDATE { get; set; }
        public DateTime? Completion_Time { get; set; }
        public string Finisher { get; set; }
        public string ITEMCODE { get; set; }
        public string ITEMNAME { get; set; }
        public string LINE { get; set; }
        public decimal? QTY { get; set; }
    }
}
