/*
 * Adds the pallet, case, target pallet, a pick user field and a list of user ids to the inherited
 * pick binding container.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class WaveStockupPickSubmitDTO : global::SCM.WMS7.DTO.Edit.ShippingPickBindingContainerDTO
    {
        public string CASE_ID { get; set; }
        public string LPN_ID { get; set; }
        public string PICK_UDF4 { get; set; }
        public string TO_LPN_ID { get; set; }
        public List<string> USER_IDS { get; set; }
    }
}
