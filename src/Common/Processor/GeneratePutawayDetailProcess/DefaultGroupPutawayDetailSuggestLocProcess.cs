/*
 * Groups putaway details into suggest-location requests, one per distinct receipt, LPN, case,
 * owner, SKU, key lot and SKU property, and maps each request to the details it covers.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    public class DefaultGroupPutawayDetailSuggestLocProcess: IGroupPutawayDetailSuggestLocProcess
    {
        public Dictionary<SuggestLocRequestDTO, List<putaway_detail>> Group(List<putaway_detail> data)
        {
            // LPN and case pass through GetRealString with null turned into empty, and an empty
            // SKU property counts as "OK". For example, a detail with SKU_PROPERTY null and one
            // with "OK" land in the same group.
            return data.GroupBy(n => new
            {
                n.RECEIPT_ID,
                LPN_ID = CommonMethod.GetRealString(n.LPN_ID) ?? string.Empty,
                CASE_ID = CommonMethod.GetRealString(n.CASE_ID) ?? string.Empty,
                n.OWNER_ID,
                n.SKU_ID,
                n.KEY_LOT,
                SKU_PROPERTY = string.IsNullOrEmpty(n.SKU_PROPERTY) ? "OK" : n.SKU_PROPERTY
            }).ToDictionary(n =>
            {
                // SKU owner and pack come from the group's first detail, with the SKU owner
                // falling back to the group owner when null. The request's lot carries only the
                // SKU property.
                return new SuggestLocRequestDTO()
                {
                    ReceiptId = n.Key.RECEIPT_ID,
                    SkuOwnerId = n.First().SKU_OWNER_ID ?? n.Key.OWNER_ID,
                    OwnerId = n.Key.OWNER_ID,
                    SkuId = n.Key.SKU_ID,
                    LpnId = n.Key.LPN_ID,
                    CaseId = n.Key.CASE_ID,
                    KeyLot = n.Key.KEY_LOT,
                    PackId = n.First().PACK_ID,
                    Lot = new LotAttributeDTO()
                    {
                        SKU_PROPERTY = n.Key.SKU_PROPERTY

                    }
                    
                };
            }, n => n.ToList());
        }
    }
}
