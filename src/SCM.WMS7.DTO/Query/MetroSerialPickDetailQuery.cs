/*
 * Holds one pick detail row: the wave, order and order line, party and SKU identifiers, pack and
 * unit, location, and four quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MetroSerialPickDetailQuery
    {
        public decimal? SEQ_NO { get; set; }
        public string WAVE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string PACK_ID { get; set; }
        public string UOM_ID { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// The only non-nullable numeric field, so it reads 0 when unset, while SEQ_NO and the
        /// quantities read null.
        /// </summary>
        public decimal ORDER_LINE_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        /// <summary>
        /// Nullable quantities carry null through arithmetic: an ORDER_QTY of 10 minus an unset
        /// PICKED_QTY yields null, not 10.
        /// </summary>
        public decimal? ORDER_QTY { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
    }
}
