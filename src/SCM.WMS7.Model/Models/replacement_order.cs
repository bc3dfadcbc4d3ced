/*
 * Entity Framework Core maps this class onto replacement_order keyed by REPLACEMENT_ORDER_ID, and
 * the EfEntityToDtoMapping attribute ties this entity type to ReplacementOrderQueryDTO for code
 * that reads that attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table replacement_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(REPLACEMENT_ORDER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.ReplacementOrderQueryDTO))]
    [Table("replacement_order")]
    public partial class replacement_order
    {
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RCUSTOMER_ADDRESS { get; set; }
        public string RCUSTOMER_REF { get; set; }
        public string RCUSTOMER_ZIP { get; set; }
        public string RECEIPT_ID { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        /// <summary>
        /// Nullable int, so an order whose status was never set reads back as null, which is
        /// distinct from 0.
        /// </summary>
        public int? REPLACEMENT_ORDER_STATUS { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
