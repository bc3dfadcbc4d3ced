/*
 * Distributes an outbound wave's open order lines into pick lines under a warehouse-scoped lock,
 * then allocates and commits them in one unit of work. ShippingWaveDistribute checks the wave and
 * its owner, chooses a distribution rule, narrows the SKUs using an inventory query, and maps each
 * detail to an allocation rule. It then groups the details by order owner and SKU and hands each
 * group to ProcessThreadWaveDistributeToPicks, merging the pick lines and customer-distribution
 * records that come back. Pick lines get generated numbers before allocation. Customer records are
 * saved only for SKUs whose allocation succeeded, and afterwards the wave status is updated and
 * the operation is logged.
 */
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Const;
using Quantum.FrameWorkCore.Utility.MathUtil;
using Quantum.FrameWorkCore.Utility.Varify;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.SessionMessage;
using Quantum.FrameWorkCore.Win;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.WebApp;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Error;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UIContract;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Const;
using SCM.WMS7.Service.Const.HDCH;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.External;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.MD;

using Quantum.Framework.WorkContextEx;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 波次分货
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<SyncResult> ShippingWaveDistribute(string waveId)
        {
            // Early exits return this list either empty, when the wave has no orders, or holding
            // one "N" entry. Later the allocation results replace it completely.
            List<SyncResult> result = new List<SyncResult>();

            // The lock named "WaveDistribute" is disposed on every exit path from the using block,
            // including the early returns and thrown BusinessExceptions.
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("WaveDistribute"))
            {
                // The lock is scoped to the current warehouse. Its expiry is 3600 * 1000 =
                // 3,600,000 ms.
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.SetExpireTime(3600 * 1000);
                //锁定，超时一个小时
                locker.Lock();

                // The user and session id are read once here on the calling thread, then passed as
                // arguments to each grouped worker.
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                var begindate = DateTime.Now;

                //校验业务
                var waveService = unity.Resolve<CrudRepository<wave>>();
                // A missing wave does not stop the method here; only a wave that exists and is
                // Closed is rejected.
                var wave = waveService.GetByID(waveId);

                if (wave != null && wave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = waveId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("WebApiService_000210") });
                    return result;
                }

                var shippingwaveService = unity.Resolve<IShippingWaveService>();
                var detailsOfWaveId = shippingwaveService.GetAllDetails(new List<string> { waveId });
                //出库单单号集合
                var shippingOrderIds = detailsOfWaveId.Select(s => s.SHIPPING_ORDER_ID).ToList();
                // A wave with no orders returns an empty list, so the caller receives no error
                // entry.
                if (shippingOrderIds.Count == 0)
                {
                    return result;
                }

                //取出库单货主
                var waveData = shippingwaveService.Search(CommonMethod.BuildSearchParameters(9999, new ConditionItem
                {
                    Field = "WAVE_ID",
                    Method = QueryMethod.IN,
                    Value = waveId
                }));

                // Every wave row must share one owner. For example, owners O1 and O1 give a count
                // of 1 and pass, while O1 and O2 give 2 and throw.
                if (waveData.Select(s => s.OWNER_ID).Distinct().Count() != 1)
                {
                    throw new BusinessException(C.R("WebApiService_000199"));
                }

                var invservice = unity.Resolve<Inv.InvDistributeService>();
                var outCommon = unity.Resolve<OutboundCommonMethod>();
                var outFunc = unity.Resolve<OutboundFunction>();
                var shippingservice = unity.Resolve<IShippingService>();

#region 波次自定义属性
                var repo = unity.Resolve<CrudRepositoryBase>();
                var scmwmsContext = unity.Resolve<UnitOfWork<scmwmsContext>>();

                // The wave's template ids are collected so the code can see whether any of them is
                // a CUSTOM template.
                var waveTempids = repo.GetByQuery<wave>(s => s.WAVE_ID == waveId).
               Select(s => s.WAVE_TEMPLATE_ID).Distinct().ToList();

                string waveCustomTempid = string.Empty;

                var waveCustomIds = repo.GetByQuery<wave_template>(s => waveTempids.Contains(s.WAVE_TEMPLATE_ID)).
                   Where(s=>s.TEMPLATE_TYPE == "CUSTOM").
                   Select(s => s.WAVE_TEMPLATE_ID).Distinct().ToList();

                // With zero CUSTOM templates, waveCustomTempid stays empty and the owner's system
                // rule is used later. More than one throws, and exactly one becomes the rule id.
                if (waveCustomIds != null && waveCustomIds.Count>0)
                {
                    if (waveCustomIds.Count() != 1)
                    {
                        throw new BusinessException(C.R("WebApiService_000207"));
                    }
                    waveCustomTempid = waveCustomIds[0];
                }
#endregion

                // Only lines whose order status is below Shipped take part in distribution.
                var details = repo.GetByQuery<v_shipping_detail_list>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID)
                 && s.ORDER_STATUS_SC < OrderStatus.Shipped);

                if (details.Count == 0)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = waveId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("没有可分货的出库明细") });
                    return result;
                }

                var detailDTOs = WmsAutoMapper.Mapper.Map<List<v_shipping_detail_list>, List<ShippingOrderDetailQueryDTO>>(details);

                //注册配置‘分拣规则’
                var ruleService = unity.Resolve<DistributeRuleService>();
                // Safe to take the first row because the distinct-owner check above left exactly
                // one owner.
                var ownerId = waveData.First().OWNER_ID;
                if (string.IsNullOrEmpty(waveCustomTempid))
                {
                    //加载配置-系统指定分货规则
                    ruleService.RegisterRule(invservice.GetDistributeRuleId(ownerId));
                }
                else
                {
                    //加载配置-自定义波次中指定分货规则
                    ruleService.RegisterRule(waveCustomTempid);
                }

                // When the registered rule's strategy code equals 110, distribution stops with an
                // error that names the owner.
                if (Convert.ToInt32(ruleService.Rule.DISTRIBUTE_STRATEGY) == 110)
                {
                    throw new BusinessException(C.R("BaseInfoService_000010") + ownerId + C.R("WebApiService_000211") + C.R("WebApiService_000212"));
                }

                #region 加载需要分货的SKU
                var owners = detailDTOs.Select(s => s.SHIPPING_ORDER_OWNER_ID).Distinct().ToList();

                // The list is non-empty here because details had at least one row.
                var owner = owners.First();

                //分货明细的SKU
                var skuids = detailDTOs.Select(s => s.SKU_ID).Distinct().ToList();
                // SKUs are narrowed by the inventory query only when the details have exactly one
                // non-empty order owner. Otherwise every SKU from the details is kept.
                if (owners.Count == 1 && !string.IsNullOrEmpty(owner))
                {
                    //加载指定库存
                    var skus = repo.SqlQuery<WaveDistributeInvQuery>(string.Format(BraritoSql.inv_WaveDistribute, owner.Replace("'", "''"), ownerId?.Replace("'", "''"), string.Join("','", skuids.Select(s => s?.Replace("'", "''")).ToArray())), null);
                    skuids = skus.Select(s => s.SKU_ID).ToList();
                }

                //确认用于分货的SKU
                if (!skuids.Any())
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = waveId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("WebApiService_000213") });
                    return result;
                }

                // Details whose SKU did not survive the narrowing are dropped before rule mapping
                // and grouping.
                detailDTOs = detailDTOs.Where(w => skuids.Contains(w.SKU_ID)).ToList();
                #endregion

                #region 卡位商品
                //参与分货的明细sku和对应的明细货主的分配规则Map
                Dictionary<ShippingOrderDetailQueryDTO, string> allocateRuleMap = new Dictionary<ShippingOrderDetailQueryDTO, string>();
                // Every remaining detail must resolve to an allocation rule from its own rule id,
                // SKU owner and SKU. The first one that resolves to empty throws an error naming
                // the SKU. The map is keyed by the detail object itself.
                foreach (var item in detailDTOs)
                {
                    var tempRuleId = GetAllocateRuleId(item.ALLOCATE_RULE_ID, item.SKU_OWNER_ID, item.SKU_ID);
                    if (string.IsNullOrEmpty(tempRuleId))
                    {
                        throw new BusinessException(string.Format(C.R("WebApiService_000214"), item.SKU_ID));
                    }
                    allocateRuleMap.Add(item, tempRuleId);
                }

                //分配规则集合
                var allocateRuleIds = detailDTOs.Select(s => s.ALLOCATE_RULE_ID).Distinct().ToList();
                #endregion

                #region 分货拣货明细
                // Each group holds the lines for one (order owner, SKU) pair and is processed as a
                // single unit of work.
                var groupDetail = detailDTOs.GroupBy(g => new { g.SHIPPING_ORDER_OWNER_ID, g.SKU_ID });
                var wh = unity.Resolve<WHConfigQueryDTO>();

                var dicePickListData = new List<object>();

                var pickDatas = new List<ShippingPickDetailQueryDTO>();
                var addDisCustomers = new List<DistributeCustomerQueryDTO>();
                var updateDisCustomers = new List<DistributeCustomerQueryDTO>();
                foreach (var item in groupDetail)
                {
                    dicePickListData.Add(item.ToList());
                }

                // Each grouped list becomes one work item for the framework's thread executor.
                var result1 = dicePickListData.ThreadExecLimit<ShippingOrderDetailQueryDTO>(true, 10);

                // Each work item is cast back to its detail list. It shares the same
                // allocation-rule map, registered rule, user, session and warehouse config with
                // every other item.
                foreach (var r in result1.GetResult<object, BraritoWaveDistribute>((obj, index) => ProcessThreadWaveDistributeToPicks(waveId, obj as List<ShippingOrderDetailQueryDTO>, allocateRuleMap, ruleService.Rule, user, userssid, wh), null))
                {
                    // A worker may return null or empty lists, so each list is checked before
                    // merging.
                    if (r.PickDatas != null && r.PickDatas.Any())
                    {
                        pickDatas.AddRange(r.PickDatas);
                    }
                    if (r.AddDisCustomers != null && r.AddDisCustomers.Any())
                    {
                        addDisCustomers.AddRange(r.AddDisCustomers);
                    }
                    if (r.UpdateDisCustomers != null && r.UpdateDisCustomers.Any())
                    {
                        updateDisCustomers.AddRange(r.UpdateDisCustomers);
                    }
                }
                #endregion

                if (pickDatas.Any())
                {
                    string execTimeStr;
                    try
                    {
                        // One number is generated per pick line (the count passed is
                        // pickDatas.Count), and each line takes its own SHIPPING_ORDER_PICK_ID.
                        var pickDetailNos = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", pickDatas.Count, null, wh);

                        pickDatas.ForEach(x =>
                        {
                            // A line's position in pickDatas selects its number; the third line,
                            // for example, takes pickDetailNos[2].
                            x.SHIPPING_ORDER_PICK_ID = pickDetailNos[pickDatas.IndexOf(x)];
                        });

                        // From here on, result holds the per-item allocation outcomes instead of
                        // the early-exit messages.
                        result = ThreadWaveDistributeAllocate(pickDatas, unity);

                        //分货中间表跟随issue的sku
                        var tempSkuids = new List<string>();

                        // Successful results carry their SKU ids in DATA as a List<string>. Only
                        // those SKUs count as successfully allocated.
                        foreach (var r in result.Where(x => x.IS_OK == "Y"))
                        {
                            if (r.DATA != null)
                            {
                                tempSkuids.AddRange(r.DATA as List<string>);
                            }
                        }

                        tempSkuids = tempSkuids.Distinct().ToList();

                        // New customer-distribution records are added to the context only for SKUs
                        // that allocated successfully. Records for failed SKUs are discarded.
                        if (addDisCustomers.Any())
                        {
                            //取闭环成功的sku
                            var curr = addDisCustomers.Where(x => tempSkuids.Contains(x.SKU_ID)).ToList();
                            if (curr.Any())
                            {
                                var currdiscustomer = WmsAutoMapper.Mapper.Map<List<DistributeCustomerQueryDTO>, List<distribute_customer>>(curr);
                                scmwmsContext.DataContext.distribute_customer.AddRange(currdiscustomer);
                            }
                        }

                        // Existing customer records for successful SKUs are updated one by one,
                        // matched by DISTRIBUTE_CUSTOMER_ID.
                        if (updateDisCustomers.Any())
                        {
                            //取闭环成功的sku
                            var curr = updateDisCustomers.Where(x => tempSkuids.Contains(x.SKU_ID)).ToList();
                            if (curr.Any())
                            {
                                var currdiscustomer = WmsAutoMapper.Mapper.Map<List<DistributeCustomerQueryDTO>, List<distribute_customer>>(curr);

                                currdiscustomer.ForEach(x =>
                                {
                                    repo.Modify(m => m.DISTRIBUTE_CUSTOMER_ID == x.DISTRIBUTE_CUSTOMER_ID, x);
                                });
                            }
                        }

                        //将分拣单的添加并入分货事务一起提交
                        scmwmsContext.Commit(true);
                    }
                    catch (Exception ex)
                    {
                        // Any failure from numbering through commit is appended as an "N" entry.
                        // Earlier "Y" entries stay in the list, and execution continues.
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    }

                    // The wave status is updated whether or not the commit succeeded.
                    outCommon.UpdateWaveStatus(string.Empty, waveId, wh, null, true);
                    // The "M" entry is added only when no entry is "N" and at least one pick line
                    // has BEHOLD set to "Y".
                    if (result.FirstOrDefault(w => w.IS_OK == "N") == null)
                    {
                        if (pickDatas.Any(a => a.BEHOLD == "Y"))
                        {
                            result.Add(new SyncResult() { IS_OK = "M", ERROR_MSG = C.R("WebApiService_000215") });
                        }
                    }
                    execTimeStr = string.Empty;
                    TimeSpan executiontime = DateTime.Now.Subtract(begindate);

                    // A run of 90 seconds is 1.5 minutes and is reported in minutes as 1.5. A run
                    // of 40.6 seconds is reported in seconds as 41.
                    if (executiontime.TotalMinutes > 1)
                    {
                        execTimeStr = Math.Round(executiontime.TotalMinutes, 2, MidpointRounding.AwayFromZero) + C.R(" WebApiService_000216");
                    }
                    else
                    {
                        execTimeStr = Math.Round(executiontime.TotalSeconds, 0, MidpointRounding.AwayFromZero) + C.R(" WebApiService_000217");
                    }
                    ScopedTask.Run(wavework => { });
                }
                else
                {
                    // This message is a literal, not a resource key passed through C.R.
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = "分货失败" });
                }

                // The log is written after both the pick and no-pick branches, but not after the
                // early returns above.
                OperationLog(new List<string> { waveId }, string.Empty, "Outbound_000488", string.Empty, "WAVE", "波次单波次分货", true);
            }

            return result;
        }
        /// <summary>
        /// Wraps the single result of ThreadWaveDistributeToPicks in a one-element list. That list
        /// is the form the GetResult callback in ShippingWaveDistribute returns for each grouped
        /// work item.
        /// </summary>
        private List<BraritoWaveDistribute> ProcessThreadWaveDistributeToPicks(string waveid, List<ShippingOrderDetailQueryDTO> details, Dictionary<ShippingOrderDetailQueryDTO, string> allocateRuleMap, distribute_rule disrule, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh)
        {
            return new List<BraritoWaveDistribute>() { ThreadWaveDistributeToPicks(waveid, details, allocateRuleMap, disrule, loginUser, userssid, wh) };
        }
    }
}
