/*
 * Pairs an order id, held in OrdeId, with its v_shipping_list row for rule set filtering.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class RuleSetOrderFilterDTO
    {
        public string OrdeId { get; set; }
        public v_shipping_list Order { get; set; }
    }
}
