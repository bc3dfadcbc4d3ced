/*
 * Converts putaway task detail rows into vinventory records. Each row's fields are copied, and its
 * putaway quantity is taken as the available quantity. When a lot cache is passed, each row's LOT
 * is registered and the cache's lot attributes are overlaid on the record. Without a cache,
 * records carry only the detail's own fields.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Extensions
{
    public static class PutawayTaskDetailExtensions
    {
        public static List<vinventory> BuildInventory(this List<putaway_task_detail> putawayTaskDetails, CacheLotData lotData = null)
        {
            return putawayTaskDetails.Select(x =>
            {
                vinventory vinventory = new vinventory();
                vinventory.Extend(x);
                // PUTAWAY_QTY must have a value; a null quantity throws InvalidOperationException.
                vinventory.AVAILABLE_QTY = x.PUTAWAY_QTY.Value;
                // Each row's LOT is registered before GetLot is read; with no cache both calls are
                // skipped and lot stays null.
                lotData?.Register(x.LOT);
                ////在maping前保证vinventory的AVAILABLE_QTY有值
                ////目前只更新了Lot一致的数据,其余的业务自行更新
                lot_attribute lot = lotData?.GetLot();
                if (lot != null)
                {
                    vinventory.Extend(lot, string.Empty);
                }
                return vinventory;
            }).ToList();
        }
    }
}
