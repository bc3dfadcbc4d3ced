/*
 * Carries an urgent order line's SKU, product line, work shift and first lot attribute with its
 * requested ship date.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class UrgentShippingOrderDetailQueryDTO
    {
        public string LOT_ATTR01 { get; set; }
        public string PRODUCT_LINE { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so an unset value reads DateTime.MinValue.
        /// </summary>
        public DateTime REQUEST_SHIP_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string WORK_SHIFT { get; set; }
    }
}
