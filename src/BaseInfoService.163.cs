/*
 * Turns one wave's order lines into pick details, grouping the lines by lot attributes and
 * allocating stock once per group. Each group is allocated with the allocation rule mapped to its
 * first line, and the single inventory result becomes pick details through InvDistributeService.
 * When the distribute rule's strategy is 20, the last customer chosen for each group is also
 * tracked as distribute_customer records, split into new and updated ones. All work runs in a
 * child container, and errors are logged rather than thrown, so the caller always gets back
 * whatever pick details and customer records were collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 根据配置自动分配任务至拣货员（多线程）
        /// </summary>
        /// <param name="waveid"></param>
        private BraritoWaveDistribute ThreadWaveDistributeToPicks(string waveid, List<ShippingOrderDetailQueryDTO> details, Dictionary<ShippingOrderDetailQueryDTO, string> allocateRuleMap, distribute_rule disrule, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh)
        {
            var retUploadResult = new List<SyncResult>();
            // Sets loginUser and userssid as the logical login user before any service is resolved
            // from the child container below.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var retRes = new BraritoWaveDistribute();
            List<ShippingPickDetailQueryDTO> lstShippingPickDetail = new List<ShippingPickDetailQueryDTO>();
            var addDisCustomers = new List<DistributeCustomerQueryDTO>();
            var updateDisCustomers = new List<DistributeCustomerQueryDTO>();
            // The container scope is disposed when the method ends, so every service and unit of
            // work resolved from it is used only inside this block.
            using (var workcope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var nweworkContext = workcope.WorkContext as IWmsWorkContext;
                try
                {
                    var invService = nweworkContext.Resolve<InvDistributeService>();
                    var commonMethodService = nweworkContext.Resolve<OutboundCommonMethod>();
                    var shippingService = nweworkContext.Resolve<IShippingService>();
                    var repo = nweworkContext.Resolve<CrudRepositoryBase>();
                    var waveHeaderService = nweworkContext.Resolve<IShippingWaveService>();
                    var ufw = nweworkContext.Resolve<UnitOfWork<scmwmsContext>>();
                    // Order ids may repeat, one per detail line. The Contains filters below treat
                    // repeats the same as a single id.
                    var skuorderIds = details.Select(n => n.SHIPPING_ORDER_ID).ToList();
                    var handleshippings = details.Where(w => skuorderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();
                    var customerids = details.Select(s => s.CUSTOMER_ID).Distinct().ToList();
                    //订单
                    var shippings = ufw.DataContext.shipping_order.AsNoTracking().Where(q => skuorderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
                    //明细
                    var shippingDetails = ufw.DataContext.shipping_order_detail.AsNoTracking().Where(q => skuorderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
                    //客户
                    var customers = repo.GetByQuery<customer>(q => customerids.Contains(q.CUSTOMER_ID));
                    //订单分组,相同批次优先组合
                    Dictionary<string, List<ShippingOrderDetailQueryDTO>> items = new Dictionary<string, List<ShippingOrderDetailQueryDTO>>();
                    // A DISTRIBUTE_STRATEGY that cannot be converted throws here; the outer catch
                    // logs it, and the method returns empty lists.
                    bool enableRefreshDistributeCustomer = Convert.ToInt32(disrule.DISTRIBUTE_STRATEGY) == 20;
                    // Loads the wave's existing distribute customers into
                    // waveHeaderService.DistributeCustomers, which is searched for each group
                    // further down.
                    if (enableRefreshDistributeCustomer) waveHeaderService.GetDistributeCustomers(waveid);
                    foreach (var soditem in details)
                    {
                        //判断分配规则
                        var ruledkey = allocateRuleMap[soditem];
                        // Buckets lines by the rule key from allocateRuleMap; a line with no entry
                        // in the map throws KeyNotFoundException and ends all processing.
                        if (!items.ContainsKey(ruledkey))
                        {
                            items.Add(ruledkey, new List<ShippingOrderDetailQueryDTO>());
                        }
                        items[ruledkey].Add(soditem);
                    }
                    //批次属性分组
                    KeyValuePair<lot_attribute, List<ShippingOrderDetailQueryDTO>> defaultKey = new KeyValuePair<lot_attribute, List<ShippingOrderDetailQueryDTO>>();
                    var lotAttriGroups = new Dictionary<lot_attribute, List<ShippingOrderDetailQueryDTO>>();
                    // Lot groups are built across all rule buckets, so lines with different rule
                    // keys but matching lot attributes share one group.
                    foreach (var ruleItem in items)
                    {
                        foreach (var item in ruleItem.Value)
                        {
                            var lot = item.Map<lot_attribute>();
                            // These identifying and audit fields are cleared from the mapped lot
                            // before it is compared, so they cannot split lines into separate
                            // groups.
                            lot.ClearProperties("WH_ID", "LOT", "KEY_LOT", "RECEIPT_ID", "RECEIPT_LINE_ID", "EXTERNAL_LOT", "PACK_ID", "VENDOR_ID", "SKU_OWNER_ID", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE");
                            var lotItem = lotAttriGroups.FirstOrDefault(n => n.Key.Compare<lot_attribute>(lot));
                            // When no existing key matches, FirstOrDefault returns a default pair
                            // whose Key is null, the same as defaultKey.Key. The object casts
                            // compare references, so a new group is started only on a miss.
                            if ((object)lotItem.Key == (object)defaultKey.Key) lotAttriGroups.Add(lot, new List<ShippingOrderDetailQueryDTO>() { item });
                            else lotAttriGroups[lotItem.Key].Add(item);
                        }
                    }
                    //分配
                    var disCustomerExpr = new DefaultLambdaExpression<distribute_customer>();
                    foreach (var groupitem in lotAttriGroups)
                    {
                        try
                        {
                            var temp = groupitem.Value.First();
                            // The quantity is the total still open across the group. For example,
                            // lines with 10 ordered, 2 allocated, 3 picked, 0 shipped and 8
                            // ordered, 0 allocated, 0 picked, 0 shipped give 5 + 8 = 13. Nullable
                            // terms that are null drop out of the sum.
                            var result = commonMethodService.PublicAllocateFunc(allocateRuleMap[temp], temp, groupitem.Value.Sum(n => (n.ORDER_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY)).GetValueOrDefault(), nweworkContext, ufw) as Dictionary<allocate_rule_detail, string>;
                            // Groups that allocate to no rule detail or to more than one rule
                            // detail are skipped and produce no pick details.
                            if (result != null && result.Count == 1)
                            {
                                var invsRuled = result.First();
                                var handledSkuorderids = groupitem.Value.Select(n => n.SHIPPING_ORDER_ID).ToList();
                                var invList = CommonMethod.GetDataObjectList<vinventory>(ufw.DataContext, invsRuled.Value);
                                invService.Initialize(groupitem.Value, disrule, customers);
                                distribute_customer disCustomer = null;
                                distribute_customer defaultCustomer = null;
                                if (enableRefreshDistributeCustomer)
                                {
                                    // The group's lot key is turned into a template record for
                                    // this wave. WH_ID is cleared before the template is built
                                    // into the match expression.
                                    defaultCustomer = groupitem.Key.Map<distribute_customer>();
                                    defaultCustomer.WH_ID = null;
                                    defaultCustomer.WAVE_ID = waveid;
                                    disCustomerExpr.Build(defaultCustomer);
                                    //退出查询接口后,当前接口把集合缓存到了当前线程,然后当前线程查询其他被分配的任务
                                    disCustomer = waveHeaderService.DistributeCustomers.FirstOrDefault(disCustomerExpr.GetExpression().Compile());
                                    // Passes the previously recorded customer, or null, to the
                                    // distributor before picks are confirmed.
                                    invService.SetLastDistrbuteCustomer(disCustomer?.CUSTOMER_ID);
                                }
                                // Only the order headers and lines for this group's order ids are
                                // passed on, taken from the rows loaded once before the loop.
                                lstShippingPickDetail.AddRange(invService.ConfirmToPickDetals(invList,
                                    shippings.Where(w => handledSkuorderids.Contains(w.SHIPPING_ORDER_ID)).ToList(),
                                    shippingDetails.Where(w => handledSkuorderids.Contains(w.SHIPPING_ORDER_ID)).ToList()
                                ));
                                // Records the customer only when the distributor reports one after
                                // confirming picks.
                                if (enableRefreshDistributeCustomer && !String.IsNullOrEmpty(invService.LastDistrbuteCustomerId))
                                {
                                    try
                                    {
                                        if (disCustomer == null)
                                        {
                                            // With no stored record, the default built from the
                                            // group key becomes a new row. Its CUSTOMER_ID is
                                            // set from LastDistrbuteCustomerId, as in the
                                            // update branch.
                                            disCustomer = defaultCustomer;
                                            disCustomer.CUSTOMER_ID = invService.LastDistrbuteCustomerId;
                                            // A fresh GUID is given only to new records; updated
                                            // records keep the identity they were loaded with.
                                            disCustomer.GUID = CommonMethod.GenerateGUID();
                                            AutoFillModelData(disCustomer);
                                            addDisCustomers.Add(disCustomer.Map<DistributeCustomerQueryDTO>());
                                        }
                                        else
                                        {
                                            disCustomer.CUSTOMER_ID = invService.LastDistrbuteCustomerId;
                                            AutoFillModelData(disCustomer);
                                            updateDisCustomers.Add(disCustomer.Map<DistributeCustomerQueryDTO>());
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure here loses only this group's customer record;
                                        // the pick details added above are kept.
                                        LogEx.LogError(C.R("WebApiService_000220,") + e.Message + C.R(",WebApiService_000223:") + e.StackTrace);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors for one group are logged and the loop moves on to the next
                            // group.
                            LogEx.LogError(C.R("WebApiService_000221,") + e.Message + C.R(",WebApiService_000223:") + e.StackTrace);
                        }
                    }

                }
                catch (Exception e)
                {
                    // An error outside the group loop stops all remaining groups, but results
                    // gathered so far are still returned below.
                    LogEx.LogError(C.R("WebApiService_000222,") + e.Message + C.R(",WebApiService_000223:") + e.StackTrace);
                }
                // These fields are set after the try block, so the result is filled even when
                // processing failed partway.
                retRes.PickDatas = lstShippingPickDetail;
                retRes.AddDisCustomers = addDisCustomers;
                retRes.UpdateDisCustomers = updateDisCustomers;
            }
            return retRes;
        }
    }
}
