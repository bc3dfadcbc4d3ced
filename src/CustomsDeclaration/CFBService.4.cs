using System;
using System.Linq;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Update;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : AppServiceBase
    {
        #region 分播 taskId:任务号 loc:集货位或包裹号
#if CANNOT_COMPILE // never called; GetTaskPickedSkuLotInfo is written nowhere in the tree
        public object SearchPickedThenSowPickInfos(string taskId, string loc, string skuId,
            GoSkipSetting skipSetting)
        {
            this.Resolve<CacheOwnerInfo>();
            //未拣货的数据
            var info = repo.GetQueryableByQuery<Model.Models.wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS == (decimal)OrderStatus.New, true);
            // Each group is one location, owner and item, so the same item at two locations gives
            // two separate lines.
            var gr = info.GroupBy(n => new
            {
                n.PICK_LOC,
                n.OWNER_ID,
                n.SKU_ID,
            });
            var list = gr.Select(n => new PickInfo
            {
                SHIPPING_ORDER_ID = string.Empty,
                PICK_LOC = n.Key.PICK_LOC,
                OWNER_ID = n.Key.OWNER_ID,
                SKU_ID = n.Key.SKU_ID,
                SKU_NAME = n.Min(m => m.SKU_NAME),
                PICKED_QTY = n.Sum(m => m.PICKED_QTY),
            }).ToList();

            // A task with no new lines returns null rather than an empty result.
            if (list.IsEmpty())  //StringHelper.IsEmpty
                return null;

            //指定拣货位 或者 单一商品 返回该拣货位拣货信息
            if (!string.IsNullOrEmpty(loc) || !string.IsNullOrEmpty(skuId))
            {
                // This match takes the first line whose location or item fits, in grouping order
                // and not shelf order.
                var firstRoute = list.FirstOrDefault(n => (!string.IsNullOrWhiteSpace(loc) && n.PICK_LOC.EqualsEx(loc)) ||
                                                          (!string.IsNullOrWhiteSpace(skuId) && n.SKU_ID.EqualsEx(skuId)));
                // When both loc and skuId are given, the item match replaces the location match,
                // so skuId wins over loc.
                if (!string.IsNullOrEmpty(skuId))
                {
                    firstRoute = list.FirstOrDefault(n => n.SKU_ID.EqualsEx(skuId));
                }
                if (firstRoute == null)
                    return null;
                // The item is looked up by item and owner together, since the same item id can
                // belong to more than one owner.
                var skuModel = repo.Get<SCM.WMS7.Model.Models.sku>(a => a.SKU_ID == firstRoute.SKU_ID && a.OWNER_ID == firstRoute.OWNER_ID, false);
                return new
                {
                    Response = SCM.WMS7.DTO.WmsAutoMapper.Mapper.Map<sku, SkuQueryDTO>(skuModel),
                    SkipCondition = firstRoute,
                    Supplementary = GetTaskPickedSkuLocSummaryInfo(taskId, firstRoute.SKU_ID, firstRoute.PICK_LOC),
                    AddInfo = GetTaskPickedSkuLotInfo(taskId, firstRoute.SKU_ID, firstRoute.PICK_LOC),
                };
            }
            // This runs only when no location or item is given; the lines are used for stepping to the
            // next or previous one.
            list.FillCompletedItem((GoSkipSetting<string>)skipSetting, () => new PickInfo
            {
                SHIPPING_ORDER_ID = string.Empty,
            });

            //按照库位拣货
            var cacheLocationData = this.Resolve<Common.Cache.CacheLocationData>();
            var pickLocs = list.Select(x => x.PICK_LOC).Distinct().ToList();
            cacheLocationData.RegisterIds(pickLocs);
            var locationDic = cacheLocationData.GetLocations(pickLocs).ToDictionary(n => n.LOC, n =>
            {
                var logicalLoc = 0;
                if (!string.IsNullOrEmpty(n.PK_LOGICAL_LOC) && int.TryParse(n.PK_LOGICAL_LOC, out logicalLoc))
                {
                    return logicalLoc;
                }
                return int.MaxValue;
            });
            // Locations are ordered by their parsed PK_LOGICAL_LOC; a location with a missing or
            // non-numeric value maps to int.MaxValue, so it sorts after every numbered one, and
            // ties fall back to PICK_LOC text order.
            list = list.Sort("PICK_LOC", locationDic).ThenBy(n => n.PICK_LOC).ToList();

            // The skip index is taken after sorting, so next and previous follow shelf order; an
            // index outside the list gives null.
            int gridIndex = new GoSkipProcessor<PickInfo>().CalcSkipIndex(list, skipSetting);
            if (gridIndex >= 0 && gridIndex < list.Count)
            {
                var currentItem = list[gridIndex];
                if (currentItem != null)
                {
                    var skuModel = repo.Get<SCM.WMS7.Model.Models.sku>(a => a.SKU_ID == currentItem.SKU_ID && a.OWNER_ID == currentItem.OWNER_ID, false);
                    return new
                    {
                        Response = SCM.WMS7.DTO.WmsAutoMapper.Mapper.Map<sku, SkuQueryDTO>(skuModel),
                        SkipCondition = currentItem,
                        Supplementary = GetTaskPickedSkuLocSummaryInfo(taskId, currentItem.SKU_ID, currentItem.PICK_LOC),
                        AddInfo = GetTaskPickedSkuLotInfo(taskId, currentItem.SKU_ID, currentItem.PICK_LOC),
                    };
                }
                return null;
            }
            else
            {
                return null;
            }

        }
#endif

        #endregion
    }
}
