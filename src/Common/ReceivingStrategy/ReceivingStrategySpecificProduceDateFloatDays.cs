/*
 * Narrows the inventory filter inherited from ReceivingStrategyFloatDays to receipt types "00193"
 * and "00165" in zone "DOCK", then runs the base per-record check. The check runs only when the
 * rule's approaching-expire setting equals the prompt option. In that case the rule must enable
 * expire-date float days and the SKU rule must not have negative inventory check days. A
 * shelf-life failure (code "IN000003") is reworded with the produce and expire dates of the base's
 * max-produce-date inventory when that record is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 特定生产日期效期保质期校验
    /// </summary>
    public class ReceivingStrategySpecificProduceDateFloatDays : ReceivingStrategyFloatDays
    {
        public ReceivingStrategySpecificProduceDateFloatDays(IWmsWorkContext unity) : base(unity)
        {
            // Set in the constructor, so the filter is in place before any Check call.
            invFilter = SpecificInvSearch();
        }

        private QueryModel SpecificInvSearch()
        {
           return new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field="RECEIPT_TYPE_SC",Method=QueryMethod.In,Value=new string[]{"00193","00165" }
                    },
                    new ConditionItem()
                    {
                        Field="ZONE_ID",Method=QueryMethod.Equal,Value="DOCK"
                    }
                }
            };
        }

        public override DTO.Enum.ReceivingStrategy Strategy => SCM.WMS7.DTO.Enum.ReceivingStrategy.SKUSpecificProduceDateFloatDays;

        public override void Check()
        {

            if (Rule != null)
            {
                // An empty approaching-expire setting turns the whole check off, as does a missing
                // rule.
                if (string.IsNullOrEmpty(Rule.APPROACHING_EXPIRE_SC))
                {
                    return;
                }
                else if (Rule.APPROACHING_EXPIRE_SC == PromptOptions)
                {
                    if (Rule.IS_EXPIRE_DATE_FLOAT_DAYS != "Y")
                    {
                        throw new BusinessException(string.Format(C.R("ReceivingStrategy_000006"), C.R("IS_EXPIRE_DATE_FLOAT_DAYS")));
                    }
                    // A null INVENTORY_CHECK_DAYS counts as 0, so only a negative setting is
                    // refused.
                    if ((SkuRule.INVENTORY_CHECK_DAYS ?? 0) < 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceivingStrategy_000007"), C.R("SKU_ID"), Sku.SKU_ID, C.R("INVENTORY_CHECK_DAYS")));
                    }
                    foreach (receipt_detail_history history in Data)
                    {
                        try
                        {
                            // Runs the base check per record. The loop stops at the first record
                            // that throws.
                            InternalCheck(history);
                        }
                        catch (BusinessException ex)
                        {
                            //如果是效期保质期检查报错
                            if (ex.MesssageCode == "IN000003" && maxProuctDateInventory != null)
                            {
                                // The original message code is kept, so callers still see
                                // "IN000003" with the dated message.
                                throw new BusinessException(string.Format(C.R("ReceivingStrategy_000008"), maxProuctDateInventory.PRODUCE_DATE.GetValueOrDefault().ToDate("-"), maxProuctDateInventory.EXPIRE_DATE.GetValueOrDefault().ToDate("-")), ex.MesssageCode);
                            }
                            throw ex;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The builder drops every other strategy whose Strategy equals this return value, so any
        /// strategy reporting Unknown is left out when this one is present.
        /// </summary>
        public override SCM.WMS7.DTO.Enum.ReceivingStrategy? IncludeStrategy()
        {
            return SCM.WMS7.DTO.Enum.ReceivingStrategy.Unknown;
        }
    }
}
