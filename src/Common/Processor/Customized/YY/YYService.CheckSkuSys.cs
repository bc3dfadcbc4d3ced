using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.Customization.Jalvovik;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.YY
{
    public partial class YYService
    {
        /// <summary>
        /// The user's licence of that type added to the search (UserLisenceMethod.UserLisenceSearch at the given
        /// area level); returns the areas those licences grant, the extra area filter of
        /// CommonMethod.SearchAddAuthAreaOrLoc (null when no licence of the type lists areas).
        /// </summary>
        private List<string> UserLisenceSearch<T>(string type, SearchParameters search, WHConfigQueryDTO wh, AreaAuthFilterLevel power = AreaAuthFilterLevel.AREA)
        {
            UserLisenceMethod.UserLisenceSearch<T>(type, search, wh, filterLevel: power);
            var areas = UserLisenceMethod.GetUserLisence(type, unity, wh)?.Where(n => n.TYPE == type && n.AREA_IDS != null).SelectMany(n => n.AREA_IDS).Distinct().ToList();
            return areas == null || areas.Count == 0 ? null : areas;
        }

        /// <summary>
        /// The received lines whose SKU class is listed in setting SYS-YY-10001 (as MoveCheckSkuSys and
        /// StockCheckInv read it), one report row per line with its received quantity; empty without the setting.
        /// </summary>
        private List<receiptDto> CheckSkuSys(List<ReceiptDetailHistoryEditDTO> items)
        {
            List<receiptDto> result = new List<receiptDto>();
            string meaningJB = new CacheSysSetting(unity).GetSetting("SYS-YY-10001")?.VALUE;
            if (meaningJB == null || items == null || items.Count == 0)
            {
                return result;
            }
            string[] ticketWarningJB = meaningJB.Split(',');
            var skuIds = items.Select(p => p.SKU_ID).Distinct().ToList();
            var flaggedSkuIds = baseRepository.GetByQuery<sku>(p => skuIds.Contains(p.SKU_ID)).Where(p => ticketWarningJB.Contains(p.SKU_CLASS_ID)).Select(p => p.SKU_ID).ToList();
            foreach (var item in items.Where(p => flaggedSkuIds.Contains(p.SKU_ID)))
            {
                result.Add(new receiptDto
                {
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    LPN = item.LPN_ID,
                    LOT = item.EXTERNAL_LOT,
                    QTY = item.RECEIVED_QTY.ToString(),
                    VERSION_ID = item.LOT_ATTR03,
                    DATE = item.RECEIPT_DATE.HasValue ? Convert.ToDateTime(item.RECEIPT_DATE) : new DateTime()
                });
            }
            return result;
        }
    }
}
