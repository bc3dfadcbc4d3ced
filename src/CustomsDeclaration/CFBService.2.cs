using System;
using Autofac;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.EF;
using Quantum.Framework.EntityFrameworkCore;
using Quantum.Framework.Util;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Transaction;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Net.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Biz.Interface.Common;
using SCM.WMS7.DTO.PageRequest;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Linq;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.WMS7.IService.ApplicationService.CustomsDeclaration;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : AppServiceBase
    {
        /// <summary>
        /// Returns the next pick line for the task with its item details, or null when nothing
        /// matches. With a location, the line is matched directly; without one, the skip setting
        /// steps through lines in logical location order.
        /// </summary>
        /// <summary>
        /// This service's work context (the pieces call it WorkContext and WorkCtx).
        /// </summary>
        private IWmsWorkContext WorkContext => Unity;

        private IWmsWorkContext WorkCtx => Unity;

#if CANNOT_COMPILE // never called; GetTaskSkuLotInfo is written nowhere in the tree
        public object SearchPickThenSowPickInfos(string taskId, string loc, string skuId, GoSkipSetting skipSetting)
        {
            var cacheOwnerInfo = this.WorkContext.Resolve<CacheOwnerInfo>();
            var q = this.repo;

            // Grouping by location, owner and item merges split detail rows into one pick line
            // with a summed picked quantity. Cancelled rows and rows whose UDF5 is "拣货" are left
            // out.
            var list =
                q.GetQueryableByQuery<wave_pick_task_detail>(n => (n.TASK_ID == taskId) && (n.PICK_STATUS != (decimal?)CommonStatus.Cancelled) && (n.WAVE_PICK_TASK_DETAIL_UDF5 != "拣货"))
                    .GroupBy(n => new { n.PICK_LOC, n.OWNER_ID, n.SKU_ID })
                    .Select(n => new PickInfo
                    {
                        SHIPPING_ORDER_ID = string.Empty,
                        PICK_LOC = n.Key.PICK_LOC,
                        OWNER_ID = n.Key.OWNER_ID,
                        SKU_ID = n.Key.SKU_ID,
                        SKU_NAME = n.Min(m => m.SKU_NAME),
                        PICKED_QTY = n.Sum(m => m.PICKED_QTY)
                    }).ToList();
            if (list.IsEmpty()) return null;

            if (!string.IsNullOrEmpty(loc))
            {
                // When an item is also given, this location-only match is replaced, so a location
                // without that item returns null rather than another item's line.
                var pickInfo = list.FirstOrDefault(n => n.PICK_LOC == loc);
                if (!string.IsNullOrEmpty(skuId))
                {
                    pickInfo = list.FirstOrDefault(n => (n.PICK_LOC == loc) && (n.SKU_ID == skuId));
                }
                if (pickInfo == null) return null;
                var sku = repo.Get<sku>(a => a.SKU_ID == pickInfo.SKU_ID && a.OWNER_ID == pickInfo.OWNER_ID);
                return new { sku = WmsAutoMapper.Mapper.Map<sku, SkuQueryDTO>(sku), picklist = pickInfo, SkuLocSummaryInfo = GetTaskSkuLocSummaryInfo(taskId, pickInfo.SKU_ID, pickInfo.PICK_LOC), SkuLotSummaryInfo = GetTaskSkuLotInfo(taskId, pickInfo.SKU_ID, pickInfo.PICK_LOC) };
            }
            else
            {
                // Adds a completion entry to the list, built by this factory, according to the
                // skip setting.
                list.FillCompletedItem(skipSetting, () => new PickInfo()
                {
                    SHIPPING_ORDER_ID = "完成",
                    PICK_LOC = "topic"
                });


                var cacheLoc = this.WorkContext.Resolve<CacheLocationData>();
                var locIds = list.Select(x => x.PICK_LOC).Distinct().ToList();
                cacheLoc.RegisterIds(locIds);
                // A location whose logical location is blank or not an integer sorts last as
                // int.MaxValue. Ties, such as several such locations, fall back to ordering by
                // location code.
                var locdict = cacheLoc.GetLocations(locIds).ToDictionary(n => n.LOC, n =>
                {
                    int v1 = 0;
                    if (!string.IsNullOrEmpty(n.PK_LOGICAL_LOC) && Int32.TryParse(n.PK_LOGICAL_LOC, out v1))
                    {
                        return v1;
                    }
                    return int.MaxValue;
                });
                // The skip index is worked out against this sorted order, so sorting must come
                // before CalcSkipIndex.
                list = list.Sort("PICK_LOC", locdict).ThenBy(n => n.PICK_LOC).ToList();
                var skipIdx = new GoSkipProcessor<PickInfo>().CalcSkipIndex(list, skipSetting);

                // An index outside the list means there is no line to show.
                if (skipIdx >= 0 && skipIdx < list.Count)
                {
                    var pickInfo = list[skipIdx] as PickInfo;
                    if (pickInfo != null)
                    {
                        var sku = repo.Get<sku>(a => a.SKU_ID == pickInfo.SKU_ID && a.OWNER_ID == pickInfo.OWNER_ID);
                        return new { sku = WmsAutoMapper.Mapper.Map<sku, SkuQueryDTO>(sku), picklist = pickInfo, SkuLocSummaryInfo = GetTaskSkuLocSummaryInfo(taskId, pickInfo.SKU_ID, pickInfo.PICK_LOC), SkuLotSummaryInfo = GetTaskSkuLotInfo(taskId, pickInfo.SKU_ID, pickInfo.PICK_LOC) };
                    }
                    return null;
                }
                return null;
            }
        }
#endif
    }
}
