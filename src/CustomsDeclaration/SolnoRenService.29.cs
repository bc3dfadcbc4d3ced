/*
 * Reads warehouse data for the customs-declaration service: the newest container on a shipping
 * order, candidate locations with room for more pallets, and the highest row, column and level
 * among locations holding available stock of a SKU. Every query goes through the shared repo.
 * SearchShippingContainerInfo narrows its results with the class-level conditions filter when that
 * filter is set. SearchLocationByLpnType can first replace each inventory row's location with the
 * pallet position of its active LPN, depending on setting SYS-10189.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using Quantum.FrameWork;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.SnowflakeIdWorker;
using Quantum.FrameWorkCore.Utility.EFExt;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.APIRequest;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Model.CustomsDeclaration.Models;
using SCM.WMS7.Service.Common;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 查询托运单的集装箱信息
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public ShippingContainerQueryDTO SearchShippingContainerInfo(string shippingOrderId)
        {
            var shippingContainerDetail = repo.GetByQuery<shipping_container_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId, true);
            // An order with no detail rows returns null rather than an empty DTO.
            if (shippingContainerDetail.Any())
            {
                var containerIds = shippingContainerDetail
                    .Select(x =>
                    {
                        return x.SHIPPING_CONTAINER_ID;
                    })
                    .Distinct();
                // containerIds is still a deferred sequence over the loaded detail rows, so it is
                // enumerated when this container query executes.
                var shippingContainerList = repo.GetQueryableByQuery<shipping_container>(p => containerIds.Contains(p.SHIPPING_CONTAINER_ID), false);

                // conditions is a class-level filter that this method does not set; when it is
                // null, every container on the order is a candidate.
                if (conditions != null)
                {
                    shippingContainerList = shippingContainerList.Where(conditions);
                }

                // The newest container by CREATED_DATE wins; if the filter removes all containers,
                // FirstOrDefault gives null and that null is passed to the mapper.
                var shippingContainerModel = shippingContainerList.OrderByDescending(p => p.CREATED_DATE)
                    .FirstOrDefault();

                return WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerQueryDTO>(shippingContainerModel);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// 预分配货位
        /// </summary>
        /// <param name="lpnQty"></param>
        /// <returns></returns>
        public List<location> CalculateLocation(decimal lpnQty,QueryModel query)
        {
            // The starting set is active, unlocked locations whose usage code is OtherLoc, further
            // narrowed by the optional query below.
            var locationsIQa = repo.GetQueryableByQuery<location>(l => l.LOC_USAGE_SC == "OtherLoc" && l.STATUS == LocationStatus.LocationStatus_UnLocked.ToString() && l.IS_ACTIVE == "Y", true)
               ;
            
            #region 动态查询条件
            if (query != null)
            {
                locationsIQa = locationsIQa.Where(query);
            }

            
            #endregion

            // The capacity checks below run in memory on this loaded list, comparing LOCATION_UDF7
            // as a number against MAX_LPN_QTY, with a null limit treated as 0.
            var locations = locationsIQa.ToList();
            // When lpnQty is zero or negative, a location is kept only if UDF7 is at least 1 and
            // the limit is at least 1.
            if (lpnQty <= 0)
            {
                locations = locations
                    .Where(w => (w.LOCATION_UDF7.ToDecimal() >= 1) && (1 <= (w.MAX_LPN_QTY ?? 0)))
                    .ToList();
            }
            else
            {
                // Otherwise the sum must fit: lpnQty 3 plus UDF7 "2" is 5, which keeps a location
                // with limit 5 and drops one with limit 4.
                locations = locations
                    .Where(w => (lpnQty + w.LOCATION_UDF7.ToDecimal() <= (w.MAX_LPN_QTY ?? 0)))
                    .ToList();
            }

            return locations.OrderBy(o => o.LOC).ToList();
        }
        public LocationEditDTO SearchLocationByLpnType(string skuId)
        {
            // This default result is returned when no matching location is found.
            var result =new LocationEditDTO() { ZONE_ID = "", ROW =  "0", COLUMN =  "0", LOC_LEVEL = 0 };
            List<string> lpnIds = new List<string>();
            // Only inventory rows with a positive available quantity count.
            var inventoryList = repo.GetByQuery<vinventory>(c => c.SKU_ID == skuId && c.AVAILABLE_QTY != null && c.AVAILABLE_QTY > 0);

            var locationModels = repo.GetQueryableByQuery<location>(c => c.STATUS.ToUpper() == "OK", false)
                ;
            if (CacheSysSetting.IsSettingSwitchOn(unity,"SYS-10189"))
            {
                // Rows with no LPN_ID are not looked up; in the loop, any row without a matching
                // active LPN gets a null LOC.
                lpnIds.AddRange(inventoryList.Where(c => !string.IsNullOrEmpty(c.LPN_ID)).Select(c => c.LPN_ID).Distinct());
                var lpn = repo.GetByQuery<lpn>(c => c.IS_ACTIVE == "Y"&&lpnIds.Contains(c.LPN_ID)).ToList();
                foreach (var item in inventoryList)
                {
                    item.LOC = lpn.FirstOrDefault(c => c.LPN_ID == item.LPN_ID)?.PALLET_POSITION;
                }

            }

            var locs = inventoryList.Select(c => c.LOC).ToList().Distinct().ToList();
            if (locs.Count == 0)
            {
                return result;
               
            }
            var locationList=locationModels.Where(c => locs.Contains(c.LOC)).ToList();
            if (locationList.Count == 0)
            {
                return result;

            }
            // ROW and COLUMN are strings parsed with Convert.ToDecimal, so the maximum is numeric
            // ("10" beats "9"), and a non-numeric value throws FormatException.
            var rows = locationList.Where(c => !string.IsNullOrEmpty(c.ROW)).Select(c => Convert.ToDecimal(c.ROW)).ToList();
            var columns = locationList.Where(c => !string.IsNullOrEmpty(c.COLUMN)).Select(c => Convert.ToDecimal(c.COLUMN)).ToList();
            var levels = locationList.Where(c => c.LOC_LEVEL != null).ToList();
            // Zones are joined without repeats, e.g. "A,B".
            result.ZONE_ID = string.Join(',', locationList.Select(c => c.ZONE_ID).Distinct().ToList());
            result.ROW = rows.Count > 0 ? rows.Max().ToString() : "0";
            result.COLUMN = columns.Count > 0 ? columns.Max().ToString() : "0";
            result.LOC_LEVEL = levels.Count > 0 ? levels.Max(c => c.LOC_LEVEL) : 0;
            return result;

        }
    }
}
