/*
 * Derives a declared weight for a set of packing plans. CheckPlanWeight multiplies each plan row's
 * SKU net weight by its packing quantity, using the owner's SKU cache, and sums the results. It
 * reports that sum through the out parameter and returns it, unless the supplied weight is
 * smaller. In that case an owner setting holding CASE_WEIGHT and LPN_WEIGHT may replace the result
 * with the supplied weight minus a tare. The owner is read from _nowShippinpOrder, which must be
 * set before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.AutoMapper;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using SCM.WMS7.Service.Common.Cache;
using System.Data.SqlTypes;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService.Base;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Applications;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 保税仓入境计算
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 校验配货单重量
        /// </summary>
        private decimal CheckPlanWeight(decimal weight, List<string> allGuids,out decimal allnetWeight)
        {
            allnetWeight = 0;
            decimal allweight = 0;
            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            // An empty allGuids list matches no rows and so ends in the exception below.
            var allPlans = _repo.GetByQuery<tally_packing_plan_detail>(c => allGuids.Contains(c.PACKING_PLAN_GUID));
            if (!allPlans.Any())
                throw new BusinessException(C.R(Msg.GET_PACK_PLAN_NOT_FIND));//未找到配货单信息

            var ownerId = _nowShippinpOrder.OWNER_ID;
            var allSku = allPlans.Select(c => c.SKU_ID).Distinct().ToList();
            // Registers the distinct SKUs with the owner cache before GetSku is read for each row.
            cacheOwner.AddSkus(ownerId,allSku.ToArray());

            // A null sum becomes 0, and the total is rounded to 6 decimals; for example, rows of 2
            // × 3 and 0.5 × 4 give 8.
            allweight = Math.Round(allPlans.Sum(s => cacheOwner.GetSku(ownerId, s.SKU_ID).NET_WGT * s.PACKING_QTY) ?? 0, 6);
            allnetWeight = allweight;
            if (weight < allweight)
            {
                // With no setting, or with JSON that fails to parse (logged at debug level), the
                // computed total is returned unchanged.
                string rule = CacheSysSetting.GetSettingValue(_unity, "SYS-lorrovex-10012",ownerId);
                if (!string.IsNullOrEmpty(rule))
                {
                    dynamic ruleJson = null;
                    try
                    {
                        ruleJson = JsonConvert.DeserializeObject<dynamic>(rule);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }

                    if (ruleJson != null)
                    {
                        // Missing keys count as 0. With case 2 and LPN 20, a weight of 30 gives 8,
                        // 15 gives 13, 1.5 gives 0.5 and 0.8 gives 0.7.
                        var caseWeight = Convert.ToDecimal(ruleJson.CASE_WEIGHT ?? 0);
                        var lpnWeight = Convert.ToDecimal(ruleJson.LPN_WEIGHT ?? 0);
                        if (weight > (caseWeight + lpnWeight))
                        {
                            allweight = weight - (caseWeight + lpnWeight);
                        }
                        else if (weight > caseWeight && weight <= (caseWeight + lpnWeight))
                        {
                            allweight = weight - caseWeight;
                        }
                        else if (weight > 1 && weight <= caseWeight)
                        {
                            allweight = weight - 1;
                        }
                        else if (weight <= 1)
                        {
                            // A weight of 0.1 or less returns zero or a negative value.
                            allweight = weight - 0.1M;
                        }
                    }
                }
            }

            return allweight;
        }
    }
}
