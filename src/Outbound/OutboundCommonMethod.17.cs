/*
 * Outbound helper routines: they issue electronic waybill numbers for a carrier, pick the owner
 * operation setting that applies to a shipping order, and test allocation rule order filters
 * against a shipping order. Waybill numbers come from a numeric range stored on the carrier row
 * (mode 10), from a pool of pre-loaded carrier_waybill rows (mode 20), or not at all, with only an
 * event logged (mode 30). Setting choice and order filtering both build dynamic LINQ conditions
 * from stored filter rows and run them against a one-element list holding the order. When the
 * class's _relatedData or _cacheRuleInfo is set, it is read instead of the repositories.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Const;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ExceptionEx;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// 生成快递单号
        /// </summary>
        /// <param name="carrierid">承运商</param>
        /// <param name="nocount">生成单号数量</param>
        /// <param name="wayBillGenTime">快递单号获取时机:10出车:20配货:30拣货
        /// 注：如果配置的那个时间点生成则只支持那个操作生成；如果其他操作则不生成</param>
        /// <param name="dateDto">订单信息</param>
        /// <param name="unity2">可能是新的unity</param>
        /// <returns></returns>
        public List<string> BuildWayBillNO(string carrierid, int nocount, string wayBillGenTime, shipping_order dateDto,
            WHConfigQueryDTO wh = null, IWmsWorkContext unity2 = null)
        {
            // The caller's work context is used if given; otherwise one is obtained from
            // UnityTool, with wh passed by reference.
            IWmsWorkContext unity;
            if (unity2 == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            else
            {
                unity = unity2;
            }

            // User and session id are read here and captured by the mode 30 task closure below.
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            string userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            var carrierRepo = unity.Resolve<CrudRepository<carrier>>();
            var carrierwaybillRepo = unity.Resolve<CrudRepository<carrier_waybill>>();
            List<string> waybilllst = new List<string>();
            // An order that already carries a waybill number gets an empty list, and no number is
            // consumed.
            if (!string.IsNullOrEmpty(dateDto.WAYBILL_NO))
                return waybilllst;
            carrier carrierModel = carrierRepo.GetByID(carrierid);
            // Only carriers whose IS_ELECTRO_WAYBILL is "Y" (trimmed, case ignored) proceed; an
            // unknown carrier id also yields an empty list.
            if (carrierModel != null && carrierModel.IS_ELECTRO_WAYBILL.Trim().ToUpper() == "Y")
            {
                bool isGenWayBillNo = false;
                // Numbers are issued only when the carrier's configured time equals the caller's
                // time and the order is in the matching status: 10 needs New, 20 Allocated, 30
                // Picked. For example, a call with "20" on a New order issues nothing.
                if (!string.IsNullOrEmpty(carrierModel.WAYBILL_GENERATE_TIME) &&
                    carrierModel.WAYBILL_GENERATE_TIME == wayBillGenTime)
                {
                    if (wayBillGenTime == "10" && dateDto.ORDER_STATUS_SC == OrderStatus.New)
                    {
                        isGenWayBillNo = true;
                    }

                    if (wayBillGenTime == "20" && dateDto.ORDER_STATUS_SC == OrderStatus.Allocated)
                    {
                        isGenWayBillNo = true;
                    }

                    if (wayBillGenTime == "30" && dateDto.ORDER_STATUS_SC == OrderStatus.Picked)
                    {
                        isGenWayBillNo = true;
                    }
                }

                if (!string.IsNullOrEmpty(carrierModel.WAYBILL_GENERATE_MODE) & isGenWayBillNo)
                {
                    // Mode 10 treats START_NO as the last number already issued. With START_NO
                    // "0098", END_NO "0100" and nocount 3, the loop yields "0099", then "0100",
                    // which equals END_NO and stops it, so only two numbers return.
                    if (carrierModel.WAYBILL_GENERATE_MODE == "10" &&
                        !string.IsNullOrEmpty(carrierModel.START_NO) && !string.IsNullOrEmpty(carrierModel.END_NO))
                    {
                        // Equal START_NO and END_NO means the range is used up, so the call fails
                        // instead of issuing past the end.
                        if (carrierModel.START_NO == carrierModel.END_NO)
                        {
                            throw new BusinessException(C.R("Outbound_000117"));
                        }

                        // c counts down from nocount, so the offset nocount - c + 1 runs 1, 2, …
                        // nocount; padding keeps START_NO's width.
                        for (int c = nocount; c > 0; c--)
                        {
                            string np = (Convert.ToInt64(carrierModel.START_NO) + (nocount - c + 1)).ToString()
                                .PadLeft(carrierModel.START_NO.Length, '0');
                            waybilllst.Add(np);
                            if (np == carrierModel.END_NO)
                            {
                                break;
                            }
                        }

                        // The last issued number becomes the new START_NO, so the next call
                        // continues after it.
                        if (waybilllst.Count > 0)
                        {
                            carrierModel.START_NO = waybilllst.LastOrDefault();
                            AutoFillModelData(carrierModel);
                            carrierRepo.Update(carrierModel);
                        }
                    }

                    if (carrierModel.WAYBILL_GENERATE_MODE == "20")
                    {
                        // Mode 20 takes active pool numbers in ascending WAYBILL_NO order; fewer
                        // than nocount may come back if the pool is short.
                        List<carrier_waybill> wayBillNoModelList = carrierwaybillRepo
                            .GetByQuery(q => q.CARRIER_ID == carrierModel.CARRIER_ID && q.IS_ACTIVE.Equals("Y"))
                            .OrderBy(o => o.WAYBILL_NO).ToList();
                        if (wayBillNoModelList != null && wayBillNoModelList.Count > 0)
                        {
                            foreach (var carrier_waybill in wayBillNoModelList.Take(nocount).ToList())
                            {
                                // Each taken number is marked inactive so it is not handed out
                                // again.
                                carrier_waybill.IS_ACTIVE = "N";
                                AutoFillModelData(carrier_waybill);
                                carrierwaybillRepo.Update(carrier_waybill);
                                waybilllst.Add(carrier_waybill.WAYBILL_NO);
                            }
                        }
                        else
                        {
                            // An empty pool fails the call rather than returning no numbers.
                            throw new BusinessException(C.R("Outbound_000117"));
                        }
                    }

                    //如果是web service形式
                    if (carrierModel.WAYBILL_GENERATE_MODE == "30")
                    {
                        // Mode 30 adds no numbers; it only saves an event log holding the
                        // warehouse, order and carrier ids as JSON, run through ScopedTask.
                        ScopedTask.Run(taskUnity =>
                        {
                            MessageTool.SaveEventLog("WMS", C.R("Outbound_000118"), new[]
                                {
                                    dateDto.WH_ID,
                                    dateDto.SHIPPING_ORDER_ID,
                                    carrierModel.CARRIER_ID
                                }.JsonSerializer(false),
                                user, userssid
                            );
                        });
                    }
                }
            }

            return waybilllst;
        }

        /// <summary>
        /// Chooses which of the owner's operation settings applies to the order, by testing each
        /// setting's filters against the order.
        /// </summary>
        public owner_op_setting ReturnSettngFilter(IWmsWorkContext unity, ShippingOrderEditDTO model,
            List<owner_op_setting> opsettinglist, CacheOwnerInfo ownerInfo = null)
        {
            // i stands in as the sequence number for settings without EXECUTE_SEQ_NO; maxInt
            // records each setting's position in opsettinglist.
            int i = 1;
            List<owner_op_setting_filter> oopsfilterlst;
            if (ownerInfo == null)
            {
                // Without a cache, the filters of all settings are read in one IN query on
                // OOPS_GUID, with a page size large enough to return them all.
                var ownersettingRepo = unity.Resolve<CrudRepository<owner_op_setting_filter>>();
                var oopsList = opsettinglist.Select(s => s.OOPS_GUID).ToList();
                var pageInfo = new SearchParameters();
                pageInfo.PageInfo.PageSize = 99999;
                pageInfo.QueryModel.Items.Add(new ConditionItem()
                    {Field = "OOPS_GUID", Value = oopsList.ToArray(), Method = QueryMethod.In});
                oopsfilterlst = ownersettingRepo.GetByPage(pageInfo, "").ToList();
            }
            else
            {
                // With a cache, the filters of every setting are loaded from it.
                oopsfilterlst = opsettinglist
                    .SelectMany(s => ownerInfo.GetOwnerOpSettingFilters(s.OOPS_GUID) ?? new List<owner_op_setting_filter>())
                    .ToList();
            }

            // An empty or null result is replaced by a list, so the derived filters below can be
            // added to it.
            if (oopsfilterlst == null || oopsfilterlst.Count == 0)
            {
                oopsfilterlst = new List<owner_op_setting_filter>();
            }

            List<TempSettingFilter<owner_op_setting>> exeOrderList = new List<TempSettingFilter<owner_op_setting>>();

            int maxInt = 0;
            foreach (owner_op_setting item in opsettinglist)
            {
                TempSettingFilter<owner_op_setting> tempModel = new TempSettingFilter<owner_op_setting>()
                {
                    ExecSeqNO = item.EXECUTE_SEQ_NO ?? i,
                    SettingModel = item,
                    MaxInt = maxInt
                };
                // A setting's ORDER_TYPE_SC and CUSTOMER_ID become extra equality filters on the
                // order; they are only added to the in-memory list.
                if (!string.IsNullOrEmpty(item.ORDER_TYPE_SC))
                {
                    oopsfilterlst.Add(new owner_op_setting_filter()
                    {
                        OOPS_GUID = item.OOPS_GUID,
                        FILTER_TABLE = "SHIPPING_ORDER",
                        FILTER_FIELD = "ORDER_TYPE_SC",
                        OPERATOR = "==",
                        FILTER_VALUE = item.ORDER_TYPE_SC
                    });
                }

                if (!string.IsNullOrEmpty(item.CUSTOMER_ID))
                {
                    oopsfilterlst.Add(new owner_op_setting_filter()
                    {
                        OOPS_GUID = item.OOPS_GUID,
                        FILTER_TABLE = "SHIPPING_ORDER",
                        FILTER_FIELD = "CUSTOMER_ID",
                        OPERATOR = "==",
                        FILTER_VALUE = item.CUSTOMER_ID,
                    });
                }

                // A setting with no filters of any kind is never counted as a match and can only
                // be returned by the fallback at the end.
                var TempConstrainList = oopsfilterlst.Where(w => w.OOPS_GUID == item.OOPS_GUID).ToList();
                if (TempConstrainList.Any())
                {
                    List<ShippingOrderEditDTO> temp =
                        new List<ShippingOrderEditDTO>(); // 由于LIST转IQUERYABLE未成功，故此处暂时采用这种方式
                    temp.Add(model);
                    // The filter rows become rule set values, AdjustSpecailOp adjusts each one,
                    // and the result is combined into one search condition.
                    var conList = ConstraintExtenstions.ToSearchQuery(TempConstrainList.ToRuleSetValue().SelectMany(n => n.AdjustSpecailOp()));
                    if (temp.AsQueryable().Where(conList, "").Any())
                    {
                        tempModel.SettingModel = item;
                        exeOrderList.Add(tempModel);
                    }
                }

                i++;
                maxInt++;
            }

            if (exeOrderList.Count > 0)
            {
                // MaxInt is unique per setting, so the matching setting that comes latest in
                // opsettinglist wins. If A, B and C are passed and A and C match, C is returned.
                var temp = exeOrderList.AsEnumerable().OrderByDescending(o => o.MaxInt).ThenBy(t => t.ExecSeqNO)
                    .FirstOrDefault();
                if (temp != null)
                {
                    return temp.SettingModel;
                }
            }

            // If nothing matches, the setting with the lowest EXECUTE_SEQ_NO is returned, and null
            // sorts first; an empty list gives null.
            return opsettinglist.OrderBy(o => o.EXECUTE_SEQ_NO).FirstOrDefault();
        }

        public bool AllocateOrderFilter(IWmsWorkContext unity, allocate_rule_detail allocateModel,
            string shippingOrderId)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // The order view row is read untracked by order id unless _relatedData supplies it.
            return AllocateOrderFilter(unity, allocateModel, _relatedData==null? repo.GetQueryableByQuery<v_shipping_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId).AsNoTracking().FirstOrDefault():_relatedData.GetVOrder());
        }


        public bool AllocateOrderFilter(IWmsWorkContext unity, allocate_rule_detail allocateModel,
            v_shipping_list model)
        {
            try
            {
                var fliterRepo = unity.Resolve<CrudRepository<allocate_rule_order_filter>>();
                // Filters come from the rule cache when present, otherwise from the repository,
                // keyed by rule id and line.
                var conList = _cacheRuleInfo != null
                    ? _cacheRuleInfo.GetAllocateRuleOrderFilters(allocateModel.ALLOCATE_RULE_ID,allocateModel.LINE_ID)
                    : fliterRepo.GetByQuery(q => q.ALLOCATE_RULE_ID==allocateModel.ALLOCATE_RULE_ID && q.LINE_ID==allocateModel.LINE_ID).ToList();
                // A rule line with no order filters accepts every order.
                if (conList == null || conList.Count == 0)
                {
                    return true;
                }

                // Each filter row becomes a RuleSetValue, with the operator "NOTIN" mapped to
                // "NI".
                var lstr = conList.Select(s => new RuleSetValue()
                {
                    SortId = Convert.ToInt32(s.LINE_ID),
                    FiledValue = s.FILTER_FIELD,
                    Group = s.GROUP,
                    Logic = s.LOGIC,
                    // 由于unitofwork目前暂时无法支持between,notbetween,isnull，isnotnull
                    //暂时用<>和NOTIN替代
                    Op = "NOTIN".Equals(s.OPERATOR) ? "NI" : s.OPERATOR,
                    Val = s.FILTER_VALUE
                }).ToList();
                // The rules are turned into a where-string, which is logged and then applied with
                // dynamic LINQ to a list holding only this order.
                var rulestr = QtRuleSet.BuildSqlWhereByRule(lstr, null, null).ToString();
                LogEx.LogInfo("AllocateOrderFilter-rulestr=:" + rulestr);
                return new List<v_shipping_list>() {model}.Where($"({rulestr})").Any();
            }
            catch (Exception e)
            {
                // Any exception, such as a malformed filter, is logged with the rule, line and
                // order ids and treated as no match, so the order is excluded instead of the call
                // failing.
                LogEx.LogInfo($"AllocateOrderFilter约束设置[{allocateModel?.ALLOCATE_RULE_ID},{allocateModel?.LINE_ID}]有误:{model?.SHIPPING_ORDER_ID},{e.Message}");
                return false;
            }
        }


        public bool AllocateSkuFilter(IWmsWorkContext unity, allocate_rule_detail allocateModel,
            string shippingOrderId,decimal lineId)
        {
            // The detail view row is read untracked by order id and line id unless _relatedData
            // supplies it, then passed to the AllocateSkuFilter call that takes the row.
            var repo = unity.Resolve<CrudRepositoryBase>();
            return AllocateSkuFilter(unity, allocateModel,
                _relatedData==null? repo.GetQueryableByQuery<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId
                                                  && n.LINE_ID == lineId
                ).AsNoTracking().FirstOrDefault():_relatedData.GetVDetail(lineId));
        }
    }
}
