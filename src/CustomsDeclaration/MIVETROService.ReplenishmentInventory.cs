/*
 * Lists stock of one owner and SKU at locations other than the given one that can be moved there
 * instead of replenishing, net of open replenishment tasks, and returns one page of it. Fully
 * available inventory rows are grouped by location, zone, produce month and two lot attributes,
 * tagged with their zone's Z_UDF1, and reduced by quantities that non-closed, non-complete
 * replenishment tasks already take from the same location. Remaining groups with stock are listed
 * with zones not flagged "A" first.
 */
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.ClassComponent;
using SCM.WMS7.DTO.Api.MIVETRO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.PageEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Net.WebSockets;
using SCM.WMS7.DTO.Dto;
using System.Net.Http;
using System.Net.Http.Headers;
using Quantum.FrameWorkCore.WebUI.Operation;
using SCM.Contract.Mobile.MIVETRO;
using System.Data.Common;
using System.Data;
using System.Security.Cryptography;
using SCM.WMS7.Service.Common.LabelPrint;
using System.Net.NetworkInformation;
using Quantum.DataHosting;
using SCM.Contract.Mobile;
using FluentFTP;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// Holds the inputs and the looked-up zones and statuses that the query and matching
        /// lambdas below read.
        /// </summary>
        class ReplenishmentSearchArgs
        {
            public List<zone> zones;

            public List<string> invalidStatus;

            public string ownerId;

            public string skuId;

            public string loc;
        }

        /// <summary>
        /// 移位信息(替代补货)
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc">库位</param>
        /// <returns></returns>
        public List<VInvLotLocLpnCaseQueryDTOEx> SearchReplenishmentInventory(string ownerId, string skuId, string loc, PageInfo page)
        {
            var obj = new ReplenishmentSearchArgs
            {
                ownerId = ownerId,
                skuId = skuId,
                loc = loc
            };

            //参数验证
            if (string.IsNullOrEmpty(obj.ownerId))
            {
                // All three arguments are required; the first empty one stops the search before
                // any query runs.
                throw new BusinessException(C.R("CustomsDeclaration_000202"));
            }
            if (string.IsNullOrEmpty(obj.skuId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000203"));
            }
            if (string.IsNullOrEmpty(obj.loc))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000204"));
            }

            //查询
            var invList = _repo.GetByQuery<vinv_lot_loc_lpn_case>(n => n.OWNER_ID == obj.ownerId && n.SKU_ID == obj.skuId && n.AVAILABLE_QTY == n.INV_QTY && n.AVAILABLE_QTY > 0 && n.LOC != obj.loc);
            // Duplicate zone ids are removed so each zone is fetched once in the single call
            // below.
            var ids = invList.Select(n => n.ZONE_ID).Distinct().ToList();
            obj.zones = _repo.GetByIDs<zone>(n => n.ZONE_ID, ids, true);
            // Tasks in these two states are treated as finished and no longer holding stock, so
            // only other tasks are read.
            obj.invalidStatus = new List<string> { ReplenishmentStatus.Closed.ToString(), ReplenishmentStatus.Conmplete.ToString() };
            var repList = _repo.GetByQuery<replenishment>(n => n.OWNER_ID == obj.ownerId && n.SKU_ID == obj.skuId && (!obj.invalidStatus.Contains(n.REPLENISHMENT_STATUS_SC)));
            //内存计算可用数量
            invList.ForEach(n => n.PRODUCE_DATE = n.PRODUCE_DATE != null && n.PRODUCE_DATE != DateTime.MinValue ? Convert.ToDateTime(n.PRODUCE_DATE.Value.ToString("yyyy-MM")) : n.PRODUCE_DATE);
            // Produce dates were cut to the first of their month just above, so rows produced on
            // different days of the same month merge into one group; a null summed AVAILABLE_QTY
            // becomes 0.
            var aggList = invList.GroupBy(n => new { n.LOC, n.ZONE_ID, n.PRODUCE_DATE, n.LOT_ATTR01, n.LOT_ATTR02 })
                .Select(g => new VInvLotLocLpnCaseQueryDTOEx
                {
                    OWNER_ID = g.First().OWNER_ID,
                    SKU_ID = g.First().SKU_ID,
                    SKU_OWNER_ID = g.First().SKU_OWNER_ID,
                    LOC = g.Key.LOC,
                    ZONE_ID = g.Key.ZONE_ID,
                    PRODUCE_DATE = g.Key.PRODUCE_DATE,
                    LOT_ATTR01 = g.Key.LOT_ATTR01,
                    LOT_ATTR02 = g.Key.LOT_ATTR02,
                    AVAILABLE_QTY = g.Sum(n => n.AVAILABLE_QTY) ?? 0,
                    INV_QTY = g.Sum(n => n.INV_QTY),
                    SKU_NAME = g.First().SKU_NAME
                }).ToList();

            aggList.ForEach(n =>
            {
                // A group whose zone is not found keeps Z_UDF1 unset, so it is listed with the
                // non-"A" groups.
                var z = obj.zones.FirstOrDefault(p => p.ZONE_ID == n.ZONE_ID);
                if (z != null)
                {
                    n.Z_UDF1 = z.Z_UDF1;
                }
            });

            aggList.ForEach(item =>
            {
                // Groups with no produce date only match tasks whose date is equal, meaning also
                // null or MinValue.
                if ((item.PRODUCE_DATE == null) || (item.PRODUCE_DATE == DateTime.MinValue))
                {
                    //计算收货时间为空
                    item.REP_TASK_QTY = repList.Where(n => n.SKU_OWNER_ID == item.SKU_OWNER_ID
                    && n.SKU_ID == item.SKU_ID && n.FROM_LOC == item.LOC
                    && n.PRODUCE_DATE == item.PRODUCE_DATE
                    && n.LOT_ATTR01 == item.LOT_ATTR01
                    && n.LOT_ATTR02 == item.LOT_ATTR02).Sum(n => n.REP_TASK_QTY);
                }
                else
                {
                    // The group date is the first of a month, while task dates are not cut, so
                    // tasks are matched on a half-open range: a group for the first of a month
                    // takes tasks dated anywhere in that month but none in the next.
                    var maxDate = item.PRODUCE_DATE?.AddMonths(1);
                    item.REP_TASK_QTY = repList.Where(n => n.SKU_OWNER_ID == item.SKU_OWNER_ID
                     && n.SKU_ID == item.SKU_ID && n.FROM_LOC == item.LOC
                     && n.PRODUCE_DATE >= item.PRODUCE_DATE
                     && n.PRODUCE_DATE < maxDate
                     && n.LOT_ATTR01 == item.LOT_ATTR01
                     && n.LOT_ATTR02 == item.LOT_ATTR02).Sum(n => n.REP_TASK_QTY);

                }

            });

            //去掉已有任务的数量
            aggList.ForEach(item =>
            {
                // The task quantity is taken from the inventory quantity, and the result replaces
                // AVAILABLE_QTY; groups left at zero or below are dropped when the list is built.
                item.AVAILABLE_QTY = CommonMethod.GetDecReduce(new decimal?[] { item.INV_QTY, item.REP_TASK_QTY });
            });

            // Each part is ordered by oldest produce date first, then location, quantity and lot
            // attributes.
            List<VInvLotLocLpnCaseQueryDTOEx> fullList = new List<VInvLotLocLpnCaseQueryDTOEx>();
            //插入非A区
            fullList.AddRange(aggList.Where(n => n.Z_UDF1 != "A" && n.AVAILABLE_QTY > 0).OrderBy(n => n.PRODUCE_DATE).ThenBy(n => n.LOC).ThenBy(n => n.AVAILABLE_QTY).ThenBy(n => n.LOT_ATTR01).ThenBy(n => n.LOT_ATTR02));
            //插入A区
            fullList.AddRange(aggList.Where(n => n.Z_UDF1 == "A" && n.AVAILABLE_QTY > 0).OrderBy(n => n.PRODUCE_DATE).ThenBy(n => n.LOC).ThenBy(n => n.AVAILABLE_QTY).ThenBy(n => n.LOT_ATTR01).ThenBy(n => n.LOT_ATTR02));

            // Pages count from 1: page 2 of size 20 skips 20 rows and takes the next 20, so "A"
            // rows are reached only after every non-"A" row.
            return fullList.Skip((page.CurrentPage - 1) * page.PageSize).Take(page.PageSize).ToList();
        }
    }
}
