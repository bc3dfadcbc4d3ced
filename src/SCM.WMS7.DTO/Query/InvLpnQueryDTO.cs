/*
 * Carries a pallet request: source and target LPN, location, quantity and the selected detail
 * lines.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class InvLpnQueryDTO
    {
        public decimal? INV_QTY { get; set; }
        public string LOC { get; set; }
        public string LPN { get; set; }
        /// <summary>
        /// No initializer sets this list, so it is null until a caller assigns one.
        /// </summary>
        public List<string> LPN_DETAIL_IDS { get; set; }
        public string LPN_TYPE { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SOURCE { get; set; }
        public string TO_LPN { get; set; }
        /// <summary>
        /// isSeparate is false when the caller leaves it out.
        /// </summary>
        public bool isSeparate { get; set; }
    }
}
