/*
 * Cancels stockup for orders that need whole-order stockup but are only partly stocked, and
 * reports the outcome. The orders come either from a comma-separated id list or from wave ids.
 * Orders are grouped by owner, and each owner's stockup rule is checked. For every new or partly
 * stocked order under a whole-order rule, a failed SyncResult listing its unstocked lines is
 * added. That owner's orders are then passed to CancelStockup with the shared work context.
 * CheckWarningStatus is a separate guard that rejects a detail flagged with a stock-safety
 * warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FrameWorkUtility;
using Quantum.FrameWorkCore.OSSEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUtility;
using Quantum.Framework;
using Newtonsoft.Json;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.Extensions;
using IsolationLevel = System.Transactions.IsolationLevel;
using AutoMapper;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Throws a BusinessException when the detail's WARNING_STATUS equals the StockSafety
        /// ordinal; any other status returns without effect.
        /// </summary>
        private void CheckWarningStatus(shipping_order_detail item)
        {
            if (item.WARNING_STATUS == WarningStatus.StockSafety.Ordinal())
            {
                throw new BusinessException(C.R("库存警告,不允许备货"));
            }
        }

        public List<SyncResult> WholoeCancelStockup(string shippingorderids, WHConfigQueryDTO wh = null, List<string> Waveids = null)
        {
            var result = new List<SyncResult>();
            // Everything resolved from workContext is valid only inside this using block, because
            // the scope is disposed when the block ends.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var workContext = scope.WorkContext as IWmsWorkContext;
                // RemoveEmptyEntries drops blank ids, so "A,,B" yields ["A","B"].
                var listKey = shippingorderids.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var tool = workContext.Resolve<CrudRepository<shipping_order_detail>>();
                var ownerRepo = workContext.Resolve<CrudRepository<owner>>();
                var ruleRepo = workContext.Resolve<CrudRepository<stockup_rule>>();
                //如果有出库波次，按波次取订单
                if (Waveids != null)
                {
                    var waveDetailTool = workContext.Resolve<CrudRepository<wave_detail>>();
                    // Any non-null Waveids, even an empty list, fully replaces the ids parsed from
                    // shippingorderids. Distinct keeps an order that appears in several waves from
                    // being listed twice.
                    listKey = waveDetailTool.GetByQuery(x => Waveids.Contains(x.WAVE_ID), true, false).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                }

                //查出这些订单
                var list = workContext.Resolve<CrudRepository<shipping_order>>().GetQueryableByQuery(x => listKey.Contains(x.SHIPPING_ORDER_ID), true).ToList();
                // All details of the selected orders are loaded once here and filtered in memory
                // per order in the loop below.
                var Details = tool.GetQueryableByQuery(x => listKey.Contains(x.SHIPPING_ORDER_ID), true).ToList();


                //先判断订单明细备货状态是否可以整单备货，可以备货的先取消备货
                var cancelkey = list.Where(x => x.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup).ToList();
                // These are the statuses that count as not fully stocked. The same list filters
                // both headers and detail lines.
                var bfjw = new List<int> { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
                var OwnerOrder = list.Where(x => bfjw.Contains(x.STOCKUP_STATUS_SC)).ToList();
                if (OwnerOrder.Any())
                {
                    //对订单按货主分组
                    var OwnerOrderdic = OwnerOrder.GroupBy(x => x.OWNER_ID).ToDictionary(x => x.Key, y => y.ToList().Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList());
                    //查询所有货主
                    var ownerlist = ownerRepo.GetByQuery(x => OwnerOrderdic.Keys.Contains(x.OWNER_ID) && !string.IsNullOrEmpty(x.STOCKUP_RULE_ID), true, true);
                    // Owners with no STOCKUP_RULE_ID are excluded by the query, so their orders
                    // are skipped by the owner == null check below.
                    if (ownerlist.Any())
                    {
                        var ruleids = ownerlist.Select(x => x.STOCKUP_RULE_ID).Distinct().ToList();
                        var rules = ruleRepo.GetByIDs(x => x.STOCKUP_RULE_ID, ruleids, true);
                        foreach (var item in OwnerOrderdic)
                        {
                            var owner = ownerlist.FirstOrDefault(x => x.OWNER_ID == item.Key);
                            if (owner == null)
                                continue;
                            // A missing rule gives null, and the null-conditional comparison then
                            // skips the owner just like a rule that is not "Y".
                            var rule = rules.FirstOrDefault(x => x.STOCKUP_RULE_ID == owner.STOCKUP_RULE_ID);
                            //是否整单备货
                            if (rule?.IS_WHOLE_ORDER_STOCK != "Y")
                                continue;
                            foreach (var OrderId in item.Value)
                            {
                                //获取未备货的行数
                                var sodList = Details.Where(x => x.SHIPPING_ORDER_ID == OrderId && bfjw.Contains(Convert.ToInt32(x.STOCKUP_STATUS_SC))).ToList();
                                var keyno = string.Join(',', sodList.Select(x => x.LINE_ID).ToList());
                                //整单备货失败，记录结果
                                result.Add(new SyncResult
                                {
                                    WH_ID = "",
                                    DATA_ID = OrderId,
                                    DATA_LINE_ID = keyno,
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("订单:{0},行号:[{1}] 整单备货失败"), OrderId, keyno)
                                });
                            }
                            //取消备货
                            CancelStockup(string.Join(',', item.Value), null, workContext);
                        }

                    }
                }
                // Success rows for fully stocked orders are added only when at least one failure
                // was recorded. If there are no failures, the method returns an empty list.
                if (result.Any() && cancelkey.Any())
                {
                    foreach (var item in cancelkey)
                    {
                        // DATA_LINE_ID is fixed to "1" because the row describes the whole order
                        // rather than a specific line.
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = item.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "1",
                            IS_OK = "Y",
                            ERROR_MSG = C.R("备货成功")
                        });
                    }
                }
            }
            return result;
        }
    }
}
