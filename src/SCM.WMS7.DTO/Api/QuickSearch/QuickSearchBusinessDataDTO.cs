/*
 * Holds an order's identifiers, status and type, all as free text with no fixed set of values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QuickSearch
{
    public class QuickSearchBusinessDataDTO
    {
        public string ExternalId { get; set; }
        public string OrderId { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
    }
}
