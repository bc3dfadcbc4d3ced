/*
 * One charge line with a type, a price method, a non-nullable quantity and a string-to-string map
 * of charge items.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Mivirio
{
    public class CHARGE_DETAIL
    {
        public Dictionary<string, string> CHARGE_ITEMS { get; set; }
        public decimal CHARGE_QTY { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        public string PRICE_METHOD_ID { get; set; }
    }
}
