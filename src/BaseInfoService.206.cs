/*
 * Builds an inventory summary for a search over the lot/location/LPN/case inventory view, and
 * moves stock by LPN. SearchInventoryListSummary starts from rows with positive inventory, narrows
 * them by owner and location authority, the given search fields, an optional dynamic query and
 * warehouse area limits. It groups the rows by owner, SKU owner, SKU and LPN, then folds them into
 * one entry per owner and SKU. It can add stock-up quantities, turns quantities into case counts
 * using each SKU's pack size, and returns one totals row. MoveByLPN forwards to MoveByLPNMain with
 * fixed trailing arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.UserAuthority;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Exception;
using Quantum.FrameWorkCore.Utils;
using SCM.Contract.Common;
using SCM.WMS7.DTO.WebApi;
using SCM.Contract.Log;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models.Views;
using SCM.WMS7.DTO.Api.Wave;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Mobile.Base;
using SCM.RoleManage.Provider;
using SCM.WMS7.DTO.Api.Out;
using SCM.WMS7.DTO.CloudInf;
using SCM.WMS7.DTO.CloudInf.PackageDock;
using SCM.WMS7.DTO.Api.Qc;
using SCM.WMS7.DTO.CloudInf.PurchaseOrder;
using System.Net.Http;
using System.Net.Http.Headers;
using SCM.Contract.TMS7.Api;
using Newtonsoft.Json;
using SCM.WMS7.DTO.CloudInf.Basedata;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public VInvLotLocLpnCaseSummaryDTO SearchInventoryListSummary(string ownerId, List<string> skuIds, string skuName,
           string loc, string lpnId, string caseId, string vendor_id, string vendor_name,
           QueryModel query = null, bool isIncludeStock = false, bool IsTotalSum = false)
        {
            // With no SKU ids, no other search field and no request for a grand total, an empty
            // summary is returned at once instead of totalling the whole view.
            if (skuIds == null || skuIds.Count == 0)
            {
                if (!IsTotalSum && string.IsNullOrEmpty(loc) && string.IsNullOrEmpty(skuName)
                    && string.IsNullOrEmpty(lpnId.GetRealString()) && string.IsNullOrEmpty(caseId.GetRealString()) && string.IsNullOrEmpty(vendor_id) && string.IsNullOrEmpty(vendor_name))
                {
                    //如果为空，直接返回，如果IsTotalSum 为true 则汇总统计，如果查询字段都为空默认返回一行空数据
                    return new VInvLotLocLpnCaseSummaryDTO();
                }
            }

            // The authority manager collects owner and location limits and later appends them to
            // the filter, so the order is add, check HasInvaild, then Append.
            UserAuthorityZoneManager autority = unity.Resolve<UserAuthorityZoneManager>();
            autority.AddOwnerAuthority(ownerId);
            // Location authority is skipped only when a license option exists and is disabled.
            if (userLisenseOption == null || !userLisenseOption.Disabled)
            {
                autority.AddLocAuthority();
            }
            var repository = unity.Resolve<CrudRepositoryBase>();
            // If the collected authority is invalid, an empty summary is returned and nothing is
            // queried.
            if (autority.HasInvaild)
            {
                return new VInvLotLocLpnCaseSummaryDTO();
            }
            // The base filter keeps only rows with INV_QTY above zero, so empty or negative stock
            // never reaches the totals.
            var filterWhere = new DefaultLambdaExpression<vinv_lot_loc_lpn_case>(n => n.INV_QTY > 0);
            autority.Append(filterWhere);
            if (skuIds != null && skuIds.Count > 0)
            {
                filterWhere.Contains("SKU_ID", skuIds);
            }
            if (!string.IsNullOrEmpty(lpnId))
            {
                filterWhere.Append("LPN_ID", lpnId);
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                filterWhere.Append("CASE_ID", caseId);
            }
            if (!string.IsNullOrEmpty(skuName))
            {
                filterWhere.Contains("SKU_NAME", skuName);
            }
            if (!string.IsNullOrEmpty(loc))
            {
                filterWhere.Append("LOC", loc);
            }
            //查询供应商
            if (!string.IsNullOrEmpty(vendor_id))
            {
                filterWhere.Contains("VENDOR_ID", vendor_id);
            }

            if (!string.IsNullOrEmpty(vendor_name))
            {
                filterWhere.Contains("VENDOR_NAME", vendor_name);
            }
            var queryable = repository.GetQueryableByQuery<vinv_lot_loc_lpn_case>(filterWhere.GetExpression());
            if (query != null)
            {
                queryable = queryable.Where(query);
            }
            //增加区域权限控制
            SearchParameters searchParameters = new SearchParameters();
            CommonMethod.SearchAddAuthAreaOrLoc<vinv_lot_loc_lpn_case>(searchParameters, CommonMethod.GetWh(unity), null, null);
            queryable = queryable.Where(searchParameters.QueryModel);

            // LPN_ID stays in the grouping key so that distinct LPNs can be counted below, even
            // though the totals are later merged per owner and SKU.
            var groupQueryable = queryable.GroupBy(n => new { n.SKU_OWNER_ID, n.OWNER_ID, n.SKU_ID, n.LPN_ID })
                .Select(n => new
                {
                    n.Key.SKU_OWNER_ID,
                    n.Key.OWNER_ID,
                    n.Key.SKU_ID,
                    INV_QTY = n.Sum(m => m.INV_QTY),
                    ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY),
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                    n.Key.LPN_ID
                }).ToList();

            HashSet<string> lpnId_Set = new HashSet<string>();
            Dictionary<string, VInvLotLocLpnCaseSummaryDTO> map = new Dictionary<string, VInvLotLocLpnCaseSummaryDTO>();
            foreach (var n in groupQueryable)
            {
                // Null or blank LPN ids are not counted in LPN_ID_COUNT.
                if (!lpnId_Set.Contains(n.LPN_ID) && !n.LPN_ID.IsNullStr())
                {
                    lpnId_Set.Add(n.LPN_ID);
                }
                // Rows are merged on OWNER_ID and SKU_ID. For example, owner O with SKU A holds 5
                // on L1 and 3 on L2. That gives two grouped rows, one map entry "O|A" with INV_QTY
                // 8, and an LPN count of 2. When grouped rows share owner and SKU but differ in
                // SKU_OWNER_ID, the entry keeps the first one seen.
                var key = string.Concat(n.OWNER_ID, "|", n.SKU_ID);
                if (!map.ContainsKey(key))
                {
                    map.Add(key, new VInvLotLocLpnCaseSummaryDTO() { SKU_OWNER_ID = n.SKU_OWNER_ID, OWNER_ID = n.OWNER_ID, SKU_ID = n.SKU_ID });
                }
                map[key].INV_QTY += n.INV_QTY;
                map[key].ALLOCATED_QTY += n.ALLOCATED_QTY;
                map[key].PICKED_QTY += n.PICKED_QTY;
            }

            if (isIncludeStock)
            {
                // The owner and SKU are rebuilt by splitting the map key on '|'. This gives back
                // the original ids only when neither contains that character.
                var skus = map.Select(n =>
                {
                    var keys = n.Key.Split('|');
                    return new vinv_sku() { OWNER_ID = keys[0], SKU_ID = keys[1] };
                }).ToList();

                // VInvSkuStock fills STOCKUP_QTY on the passed list, which is read back below. A
                // null value counts as 0.
                VInvSkuStock(skus, null, autority.GetLocs());
                foreach (var n in skus)
                {
                    var key = string.Concat(n.OWNER_ID, "|", n.SKU_ID);
                    if (map.ContainsKey(key))
                    {
                        map[key].STOCKUP_QTY = n.STOCKUP_QTY ?? 0;
                    }
                }
            }

            var skuPack = unity.Resolve<ISkuPackService>();
            foreach (var n in map)
            {
                // Pack data is looked up under the SKU owner when one is set, otherwise under the
                // inventory owner.
                skuPack.SetData(!string.IsNullOrEmpty(n.Value.SKU_OWNER_ID) ? n.Value.SKU_OWNER_ID : n.Value.OWNER_ID, n.Value.SKU_ID);
                var packDetail = skuPack.GetPack("3", true);
                // When no pack is found or its quantity is not positive, the pack size falls back
                // to 1, which keeps the case divisions below from dividing by zero.
                if (packDetail != null && packDetail.PACK_QTY.GetValueOrDefault() > 0)
                {
                    n.Value.PACK_QTY = packDetail.PACK_QTY.GetValueOrDefault();
                }
                else
                {
                    n.Value.PACK_QTY = 1;
                }
            }
            // Case quantities are divided per SKU before summing, so pack sizes of different SKUs
            // are never mixed. For example, 20 units at pack 10 plus 6 units at pack 3 give 2 + 2
            // = 4 cases.
            return new VInvLotLocLpnCaseSummaryDTO()
            {
                LPN_ID_COUNT = lpnId_Set.Count,
                INV_QTY = map.Sum(n => n.Value.INV_QTY),
                ALLOCATED_QTY = map.Sum(n => n.Value.ALLOCATED_QTY),
                PICKED_QTY = map.Sum(n => n.Value.PICKED_QTY),
                INV_CASE_QTY = map.Sum(n => { return n.Value.INV_QTY / n.Value.PACK_QTY; }),
                STOCKUP_QTY = map.Sum(n => n.Value.STOCKUP_QTY),
                STOCKUP_CASE_QTY= map.Sum(n => { return n.Value.STOCKUP_QTY / n.Value.PACK_QTY; }),
                SUM_CASE_QTY = queryable.Select(n => n.CASE_ID).Distinct().Count()
            };
        }

        /// <summary>
        /// 按LPN移动到指定LPN(目的lpn_id为空的时候，默认使用来源lpn_id,扫描一箱，就按一箱方式移动过去)，增加用户数据权限
        /// </summary>
        /// <param name="fromlpnid">来源lpnid</param>
        /// <param name="tolpnid">目标lpnid</param>
        /// <param name="qty">所有箱的个数</param>
        /// <param name="wh">操作仓库</param>
        /// <returns></returns>
        public string MoveByLPN(string fromlpnid, string tolpnid, string toloc, decimal qty,
            WHConfigQueryDTO wh, List<string> userIDs = null)
        {
            // The two trailing arguments are passed as null and false, and the user ids are passed
            // through unchanged.
            return MoveByLPNMain(fromlpnid, tolpnid, toloc, qty, wh, userIDs, null, false);
        }
    }
}
