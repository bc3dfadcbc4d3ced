/*
 * Bundles id lists and lookup data for one shipping order and SKU: customer, owner, location, SKU
 * and UOM id lists, the matching customer and uom entity lists, a stockup rule id and its field
 * list. Every list is null until assigned, so readers must allow for missing lists.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Dto
{
    public class ClassMoveTos
    {
        public List<customer> customerDatas { get; set; }
        public List<string> customerids { get; set; }
        public List<string> locs { get; set; }
        public List<string> ownerids { get; set; }
        public string shippingorderid { get; set; }
        public string skuOwnerId { get; set; }
        public string skuid { get; set; }
        public List<string> skuids { get; set; }
        public string stockupRuleId { get; set; }
        public List<string> stockupfieldList { get; set; }
        public List<uom> uomDatas { get; set; }
        public List<string> uomids { get; set; }
    }
}
