/*
 * Carries one shipping order's header fields and its detail lines in a single object: external
 * order id, waybill number, remark, thirty-five free-text UDF slots and a list of detail DTOs.
 * Every member is a string or a list, so any slot left unset reads as null.
 */
using SCM.WMS7.DTO.UI.Basic;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.AD
{
    /// <summary>An order's UDF edit (ADService.UpdateShippingOrderUdfFields): its header UDFs are extended onto the order's shipping_udf row.</summary>
    public class ShippingOrderApiDTO
    {
        /// <summary>
        /// Detail lines travel with the header; the list is null unless the sender fills it, so
        /// readers must handle a missing list before iterating.
        /// </summary>
        public List<ShippingOrderDetailApiDTO> Details { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string SO_REMARK { get; set; }
        /// <summary>
        /// SO_UDF1 through SO_UDF35 are numbered consecutively, each a plain string with no format
        /// imposed by this class.
        /// </summary>
        public string SO_UDF1 { get; set; }
        public string SO_UDF2 { get; set; }
        public string SO_UDF3 { get; set; }
        public string SO_UDF4 { get; set; }
        public string SO_UDF5 { get; set; }
        public string SO_UDF6 { get; set; }
        public string SO_UDF7 { get; set; }
        public string SO_UDF8 { get; set; }
        public string SO_UDF9 { get; set; }
        public string SO_UDF10 { get; set; }
        public string SO_UDF11 { get; set; }
        public string SO_UDF12 { get; set; }
        public string SO_UDF13 { get; set; }
        public string SO_UDF14 { get; set; }
        public string SO_UDF15 { get; set; }
        public string SO_UDF16 { get; set; }
        public string SO_UDF17 { get; set; }
        public string SO_UDF18 { get; set; }
        public string SO_UDF19 { get; set; }
        public string SO_UDF20 { get; set; }
        public string SO_UDF21 { get; set; }
        public string SO_UDF22 { get; set; }
        public string SO_UDF23 { get; set; }
        public string SO_UDF24 { get; set; }
        public string SO_UDF25 { get; set; }
        public string SO_UDF26 { get; set; }
        public string SO_UDF27 { get; set; }
        public string SO_UDF28 { get; set; }
        public string SO_UDF29 { get; set; }
        public string SO_UDF30 { get; set; }
        public string SO_UDF31 { get; set; }
        public string SO_UDF32 { get; set; }
        public string SO_UDF33 { get; set; }
        public string SO_UDF34 { get; set; }
        public string SO_UDF35 { get; set; }
    }
}
