/*
 * Turns a filter component's settings into one flat list of constraint details, built block by
 * block for area, zone, passage, location, LPN and receipt, then the forced-matching lot attribute
 * constraints. Each ToConstraintDetails call takes an entity key, a boolean, an optional function
 * that renames a component property to the entity's own column, and the component property names
 * to read. The list keeps the order of the calls.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy
{
    public class FilterBuilder
    {
        public List<constraints_detail> BuildConstraints(inv_filter_component component)
        {
            List<constraints_detail> list = new List<constraints_detail>();
            list.AddRange(component.ToConstraintDetails("area", true, null, nameof(inv_filter_component.AREA_ID)));
            list.AddRange(component.ToConstraintDetails("zone", true, null, nameof(inv_filter_component.ZONE_ID)));
            // Only PASSAGE_STATUS is listed, and it is renamed to the passage_detail STATUS
            // column.
            list.AddRange(component.ToConstraintDetails("passage", true, 
                n => n == nameof(inv_filter_component.PASSAGE_STATUS) ? nameof(passage_detail.STATUS): n, 
                nameof(inv_filter_component.PASSAGE_STATUS)));
            // Only PASSAGE_ID is renamed, to location_detail PASSAGE; the three category
            // properties keep their names.
            list.AddRange(component.ToConstraintDetails("location", true, 
                n => n == nameof(inv_filter_component.PASSAGE_ID) ? nameof(location_detail.PASSAGE) : n,
                nameof(inv_filter_component.LOC_USAGE_SC),nameof(inv_filter_component.LOC_CATEGORY_SC),
                nameof(inv_filter_component.LOC_ABC_SC),nameof(inv_filter_component.PASSAGE_ID)));
            // LPN_STATUS becomes STATUS and LPN_INV_STATUS becomes LPN_LOCATION, while LPN_TYPE_SC
            // passes through unchanged.
            list.AddRange(component.ToConstraintDetails("lpn", true,
                n => 
                {
                    switch(n){
                        case nameof(inv_filter_component.LPN_STATUS): return nameof(lpn_detail.STATUS);
                        case nameof(inv_filter_component.LPN_INV_STATUS): return nameof(lpn_detail.LPN_LOCATION);
                        default: return n;
                    }                    
                },
                nameof(inv_filter_component.LPN_TYPE_SC),
                nameof(inv_filter_component.LPN_STATUS),
                nameof(inv_filter_component.LPN_INV_STATUS)));
            list.AddRange(component.ToConstraintDetails("receipt", true, null, nameof(inv_filter_component.RECEIPT_STATUS_SC)));
            // Forced-matching constraints (lot attribute fields that must be empty) are built with false, while every entity block above
            // passes true.
            list.AddRange(component.FORCED_MATCHING.ToEmptyConstraintDetails<lot_attribute>(false));            
            return list;
        }
    }
}
