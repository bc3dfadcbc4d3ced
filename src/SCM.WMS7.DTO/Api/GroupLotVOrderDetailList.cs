/*
 * Groups v_shipping_detail_list rows under a string key together with a LotAttributeDTO.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class GroupLotVOrderDetailList
    {
        public List<v_shipping_detail_list> Items { get; set; }
        public string Key { get; set; }
        public LotAttributeDTO Lot { get; set; }
    }
}
