/*
 * Groups three lists of returned price, received and shipping entries; each list stays null until
 * assigned.
 */
using SCM.WMS7.DTO.UI.Basic;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.AD
{
    public class ChangeData
    {
        public List<ReturnInvPriceList> InvPriceLists { get; set; }
        public List<ReturnReceivedList> ReceivedLists { get; set; }
        public List<ReturnShippingList> ShippingLists { get; set; }
    }
}
