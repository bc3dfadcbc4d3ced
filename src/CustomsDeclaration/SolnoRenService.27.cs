/*
 * Picks inventory rows for one SKU from "Height" category locations, whole pallets at a time,
 * until a requested quantity is covered. Pages are read in rotation-rule order. For each new
 * pallet at a location, every row of that pallet at that location is taken. The remaining
 * uncovered quantity is returned through an out parameter.
 */
using Quantum.FrameWorkCore.APILog;
using Quantum.FrameWorkCore.DataFieldResolver;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Repository.Common;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Interface;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExOutBound;
using SCM.WMS7.DTO.InBound;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Enum;
using Microsoft.EntityFrameworkCore;
using System.Net.Mail;
using SCM.Contract.CloudService;

using Dap = Dapper.SqlMapper;
using SCM.WMS7.Service.Common.ResponseMsg;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        private List<vinventory> GetDZoneInvs(string ownerId, CacheOwnerInfo cacheOwnerInfo, DynamicInvRepository invRepo, RotationRuleRepositoryCondition rotationOrderBy, dynamic skuInfo
            , out decimal surplusQty)
        {
            // The quantity still to cover starts at the requested amount and drops by each pallet
            // taken, so it can end negative.
            surplusQty = skuInfo.NEED_QTY;
            var skuRule = cacheOwnerInfo.GetSkuRule(ownerId, skuInfo.SKU_ID);
            var ruleId = skuRule?.ROTATION_RULE_ID;
            // A rule set on the SKU wins; the owner's rule is only a fallback.
            if (string.IsNullOrEmpty(ruleId))
            {
                ruleId = cacheOwnerInfo.GetOwner(ownerId)?.ROTATION_RULE_ID;
            }
            // With no rule at all, the sort stays null and pages come in the repository's default
            // order.
            string sortRange = null;
            if (!string.IsNullOrEmpty(ruleId))
            {
                rotationOrderBy.SetRuleId(ruleId);
                sortRange = rotationOrderBy.GetSort();
            }
            List<ConditionItem> caseCondition = new List<ConditionItem>
            {
                new ConditionItem { Field = "OWNER_ID", Value = ownerId },
                new ConditionItem { Field="SKU_ID",Value=skuInfo.SKU_ID },
                new ConditionItem{ Field="LOC_CATEGORY_SC",Value="Height".ToString()}
            };
            // Small pages keep reads short, since picking stops as soon as the quantity is
            // covered.
            int pageSize = 5;
            int currentPage = 1;
            List<vinventory> invs = new List<vinventory>();
            List<vinventory> data;
            Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>();

            do
            {
                data = invRepo.Search(caseCondition, null, new PageInfo
                {
                    CurrentPage = currentPage++,
                    PageSize = pageSize,
                    SortField = sortRange,
                    IsGetTotalCount = false
                }).ToList();

                // Only pallets on this page that hold the SKU are used to load their full
                // contents.
                List<string> lpnIds = data.Where(n => n.LPN_ID != DataNull.TheNull && n.SKU_ID == skuInfo.SKU_ID).Select(n => n.LPN_ID).Distinct().ToList();
                // This loads every row on those pallets, whatever the SKU, so a pallet is taken
                // whole.
                List<vinventory> alldata = repo.GetQueryableByQuery<vinventory>(n => lpnIds.Contains(n.LPN_ID)).AsNoTracking().OrderBy(n => n.LOC).ToList();
                List<vinventory> temp = new List<vinventory>();
                foreach (var inv in data)
                {
                    // The map of location to pallets already taken lives across pages, so a pallet
                    // met again on a later page is not counted twice.
                    if (!dic.ContainsKey(inv.LOC))
                    {
                        dic.Add(inv.LOC, new List<string>());
                    }
                   lpnIds= dic[inv.LOC];
                    if (inv.LPN_ID == DataNull.TheNull)
                    {
                        // Rows without a pallet are kept but do not lower the remaining quantity.
                        temp.Add(inv);
                    }
                    else if (!lpnIds.Contains(inv.LPN_ID))
                    {
                        lpnIds.Add(inv.LPN_ID);
                        var invArr = alldata.Where(n => n.LPN_ID == inv.LPN_ID && n.LOC == inv.LOC).ToArray();
                        // Example: need 10, pallet rows 6 and 3 leave 1; a next pallet of 4 leaves
                        // -3 and stops the loop.
                        surplusQty -= invArr.Sum(n => n.AVAILABLE_QTY).GetValueOrDefault();
                        temp.AddRange(invArr);
                        if (surplusQty <= 0)
                        {
                            break;
                        }
                    }
                }
                invs.AddRange(temp);
            } while (surplusQty > 0 && data.Count >= pageSize);
            return invs;
        }
    }
}
