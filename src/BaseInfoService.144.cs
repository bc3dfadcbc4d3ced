/*
 * Runs one stock-up scan for an outbound order in two separately committed stages and returns the
 * outcome as a serialized WebApiResult string. The first stage checks the scanned location, the
 * order, its owner, the stock-up rule and an optional shipping container. It then narrows pickable
 * inventory by the scanned values and walks the order's open stock-up rows by SKU and by order
 * line, creating shipping_pick_detail allocations against in-memory inventory until the requested
 * quantity is used up. The second stage reloads exactly those new pick rows by PICK_ID, executes
 * the pick for up to the same quantity and can bind the rows to the container. Order status is
 * refreshed after each stage; errors from these later steps are gathered into one message instead
 * of aborting.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.DropDown;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.WMS7;
using SCM.WMS7.Service;
using SCM.Contract.Common;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Welreren;
using SCM.Contract.WebWork;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Finance;
using SCM.Contract.Cloud.IService;
using SCM.Contract.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.Contract.Message;
using System.Reflection;
using System.Net.Http;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Other;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models.Logistic;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models.SystemManagement;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService
	{

        /// <summary>
        /// 备货执行
        /// </summary>
        /// <param name="shippingorderid">出库单号</param>
        /// <param name="scandic">备货维度</param>
        /// <param name="qty">备货数量</param>
        /// <param name="wh">库房信息</param>
        /// <param name="externalid">出库单外部编码</param>
        /// <param name="shippingcontainerid">出库容器ID</param>
        /// <param name="tolpnid">To托盘ID</param>
        /// <param name="tocaseid">To箱ID</param>
        /// <param name="pickUdf">拣货自定义参数对象</param>
        /// <returns>结果标识</returns>
        public string StockupExecMain(string shippingorderid, Dictionary<string, string> scandic, string qty, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalid = "", string shippingcontainerid = "", string tolpnid = "", List<string> userIds = null, bool isMustUniqueSku = false, string tocaseid = "", ShippingPickApiEditDTO pickUdf = null)
        {
            var shippingorderidv = shippingorderid;
            string result = string.Empty;

            // wh is passed by ref, so this call may replace it. Every repository and service of
            // the allocation stage comes from this container; the container is resolved again
            // later for the pick stage and for the final read.
            var unitycontainer = UnityTool.GetUnityContainer(ref wh);

            // unitCrud owns the DataContext behind the allocation transaction, the raw inventory
            // and stock-up queries, the inventory postings and the final Commit.
            var unitCrud = unitycontainer.Resolve<UnitOfWork<scmwmsContext>>();
            var outCrud = unitycontainer.Resolve<CrudRepository<shipping_order>>();
            var tradeCrud = unitycontainer.Resolve<CrudRepository<shipping_trade_partner>>();
            var outDetailCrud = unitycontainer.Resolve<CrudRepository<shipping_order_detail>>();

            var outStockupCrud = unitycontainer.Resolve<CrudRepository<shipping_stockup_detail>>();
            var outStockupRuleCrud = unitycontainer.Resolve<CrudRepository<stockup_rule_detail>>();
            var outStockupRuleCrud1 = unitycontainer.Resolve<CrudRepository<stockup_rule>>();
            var outInvCrud = unitycontainer.Resolve<CrudRepository<vinventory>>();
            var locCrud = unitycontainer.Resolve<CrudRepository<location>>();

            NextNumGenService nextnumgen = unitycontainer.Resolve<NextNumGenService>();

            var InvTransRecord = unitycontainer.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();

            var ouFunc = unitycontainer.Resolve<OutboundFunction>();
            var ouCommMethod = unitycontainer.Resolve<OutboundCommonMethod>();

            var skupackservice = unitycontainer.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();

            //! 关闭自动检查变更（重要优化）
            unitCrud.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // _repo is a generic repository, used here for the sku_rule and shipping_container
            // lookups by entity type.
            var _repo = unitycontainer.Resolve<CrudRepositoryBase>();

            // An external id is used only when no order id was passed. The first matching order id
            // is taken; if none matches, shippingorderidv stays null.
            if (string.IsNullOrEmpty(shippingorderidv) && !string.IsNullOrEmpty(externalid))
            {

                //! 获取已出库单号
                shippingorderidv = _outboundInfoService.GetIdByExtID(unitycontainer, externalid).FirstOrDefault();
            }
            // JudgeUserIDS fills userlist from userIds. When it rejects them, the method returns
            // at once with the ids echoed in the error, before any data is read. The list is used
            // again only for the performance record at the end.
            List<DTOQueryUserInfo> userlist = new List<DTOQueryUserInfo>();
            if (!JudgeUserIDS(userIds, ref userlist))
            {
                return JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = "WebApiService_000008".R() + JsonConvert.JsonSerializer(userIds, false) }, false);
            }
            // ecResult collects errors from the status updates and the pick stage. Any text here
            // turns the final result into N, even though the allocation has already been committed
            // by then.
            string ecResult = string.Empty;

            try
            {
                //! 扫描条件转换

                #region 参数转换及校验

                scandic = scandic.Where(q => !string.IsNullOrEmpty(q.Value)).ToDictionary(p => p.Key, o => o.Value);

                // Empty scan values have just been removed, so a blank LOC counts as missing. This
                // check returns directly; the checks after it throw into the outer catch instead.
                string loc = scandic.ContainsKey("LOC") ? scandic["LOC"] : string.Empty;
                if (string.IsNullOrEmpty(loc))
                {

                    result = JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = "WebApiService_000131".R() }, false);
                    return result;
                }

                // The location must exist and pass the user's PK licence check before the order is
                // read.
                location locModel = locCrud.GetByID(loc);
                if (locModel == null)
                {

                    throw new BusinessException("WebApiService_000127".R());
                }
                //! 校验用户路权
                UserLisenceMethod.UserLisenceExec("PK", new List<location> { locModel }, wh);
                //! 出库单校验
                shipping_order shippingOrder = outCrud.GetByID(shippingorderidv);
                if (shippingOrder == null)
                {

                    throw new BusinessException("WebApiService_000120".R());
                }
                // _ownerCrud is not one of the repositories resolved above from this warehouse's
                // container.
                owner ownerModel = _ownerCrud.GetByID(shippingOrder.OWNER_ID);
                if (ownerModel == null)
                {

                    throw new BusinessException("WebApiService_000121".R());
                }

                string stockupRuleId = string.Empty;

                string skuid = scandic.ContainsKey("SKU_ID") ? scandic["SKU_ID"] : string.Empty;

                //! 货主-商品接口档
                sku_rule skuRuleModel = null;
                // The SKU-level rule is looked up under SKU_OWNER_ID when the order has one,
                // otherwise under OWNER_ID. Only a scanned SKU_ID triggers this lookup.
                string skuOwnerId = string.IsNullOrEmpty(shippingOrder.SKU_OWNER_ID) ? shippingOrder.OWNER_ID : shippingOrder.SKU_OWNER_ID;
                if (!string.IsNullOrEmpty(skuid))
                {
                    skuRuleModel = _repo.Get<sku_rule>(q => q.OWNER_ID == skuOwnerId && q.SKU_ID == skuid, false);
                    if (skuRuleModel != null)
                    {
                        stockupRuleId = skuRuleModel.STOCKUP_RULE_ID;
                    }
                }
                //! 货品接口未维护，读取货主接口档
                if (string.IsNullOrEmpty(stockupRuleId))
                {
                    // The owner's rule id is the fallback in three cases: no SKU scanned, no
                    // sku_rule row, or a row with an empty STOCKUP_RULE_ID.
                    stockupRuleId = ownerModel.STOCKUP_RULE_ID;
                }

                // The rule header and at least one rule detail row are both required. The header
                // supplies TRACKING_NO_VERIFICATION, and the details say which fields must match.
                var outStockupRule = outStockupRuleCrud1.Get(d => d.STOCKUP_RULE_ID == stockupRuleId);
                var stockupRuleList = outStockupRuleCrud.GetByQuery(q => q.STOCKUP_RULE_ID == stockupRuleId).ToList();

                //! 接口档校验
                if (stockupRuleList == null || stockupRuleList.Count == 0 || outStockupRule == null)
                {

                    throw new BusinessException("WebApiService_000122".R());

                }
                // The trade partner is read with the order id as its key. It is read even without
                // a container, and its CUSTOMER_ID is needed again when the picked rows are bound
                // to a container.
                var traderPartner = tradeCrud.GetByID(shippingOrder.SHIPPING_ORDER_ID);


                //! 指定出库容器校验
                if (!string.IsNullOrEmpty(shippingcontainerid))
                {

                    if (traderPartner == null || string.IsNullOrEmpty(traderPartner.CUSTOMER_ID))
                    {
                        throw new BusinessException("WebApiService_000132".R());
                    }

                    // A scanned container requires a customer on the order. A container id that
                    // matches no record is not rejected here. Only an existing container is
                    // checked, for the same customer and New status.
                    var container = _repo.GetByID<shipping_container>(shippingcontainerid);
                    if (container != null)
                    {
                        if (traderPartner.CUSTOMER_ID != container.CUSTOMER_ID)
                        {
                            throw new BusinessException("WebApiService_000133".R());
                        }
                        if (container.STATUS != ShippingContainerStatus.New)
                        {
                            throw new BusinessException("WebApiService_000134".R());
                        }
                    }
                }

                //! 备货维度集合
                List<string> stockupfieldList = new List<string>();
                // Only rule fields flagged MUST_BE_MATCHED = "Y" take part. They filter inventory
                // and stock-up rows by the scanned values, and they are left out of the per-row
                // attribute matching further down.
                var filterStockupRule = stockupRuleList.Where(p => p.MUST_BE_MATCHED == "Y").ToList();

                stockupfieldList = filterStockupRule.Select(p => p.STOCKUP_FIELD).ToList();

                List<shipping_order_detail> shippingOrderDetailList = new List<shipping_order_detail>();
                //! 操作的出库明细集合（出库单把出库明细累加，生成新的拣货分配）
                List<string> guids = new List<string>();
                // The allocation transaction starts here. Everything up to transaction.Commit is
                // undone together, and any exception inside becomes an N result instead of
                // reaching the outer catch.
                var transaction = unitCrud.DataContext.Database.BeginTransaction();
                #endregion

                try
                {



                    #region 备货条件维度解析
                    //! 查询替代库存条件
                    SearchParameters spext = new SearchParameters();
                    spext.PageInfo.PageSize = 99999;
                    // spext builds the inventory filter, starting with AVAILABLE_QTY > 0.
                    // searchParameters builds the matching filter for the order's stock-up rows.
                    spext.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "AVAILABLE_QTY", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThan, Value = 0 });
                    List<string> forceMatch = new List<string>();

                    // TRACKING_NO_VERIFICATION is a comma-separated list of field names, with
                    // empty items dropped; for example "A,,B" gives A and B. For these fields the
                    // scanned value, not the stock-up row's own value, is later matched against
                    // inventory.
                    if (!string.IsNullOrEmpty(outStockupRule.TRACKING_NO_VERIFICATION))
                    {
                        forceMatch = outStockupRule.TRACKING_NO_VERIFICATION.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

                    }
                    SearchParameters searchParameters = new SearchParameters();

                    foreach (var item in scandic)
                    {
                        // A scanned key filters only if it is a must-match field of the rule.
                        // Other scanned keys, LOC included unless it is such a field, add no
                        // condition here.
                        var ruleDetail = stockupRuleList.Where(p => p.MUST_BE_MATCHED == "Y").FirstOrDefault(p => p.STOCKUP_FIELD == item.Key);
                        if (ruleDetail != null)
                        {


                            // Keys containing _DATE match a whole day. A scanned day D gives D <=
                            // field < D + 1 day, both written as yyyy/MM/dd, so a time part does
                            // not break the match. A value that is not a date throws and fails the
                            // allocation.
                            if (item.Key.Contains("_DATE"))
                            {
                                spext.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = item.Key, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThanOrEqual, Value = Convert.ToDateTime(item.Value).ToString("yyyy/MM/dd") });
                                spext.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = item.Key, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.LessThan, Value = Convert.ToDateTime(item.Value).AddDays(1).ToString("yyyy/MM/dd") });
                                if (stockupfieldList.Contains(item.Key))
                                {
                                    searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = item.Key, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThanOrEqual, Value = Convert.ToDateTime(item.Value).ToString("yyyy/MM/dd") });
                                    searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = item.Key, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.LessThan, Value = Convert.ToDateTime(item.Value).AddDays(1).ToString("yyyy/MM/dd") });
                                }

                            }
                            else
                            {
                                // All other keys need exact equality with the scanned string.
                                spext.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = item.Key, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = item.Value });
                                if (stockupfieldList.Contains(item.Key))
                                {
                                    searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = item.Key, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = item.Value });
                                }
                            }

                        }


                    }
                    #endregion

                    //! 实际可拣库存
                    var invlist = unitCrud.DataContext.vinventory.AsNoTracking().Where(spext.QueryModel).ToList();
                    // invlist is read untracked and kept in memory. Every later availability check
                    // and decrement in this method acts on these objects, not on the database. If
                    // no stock matches, the allocation aborts.
                    if (invlist.Count == 0)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("根据扫描条件未获取到库存".R());
                    }
                    searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = shippingorderidv });
                    //! 待备货数
                    var stockuplist = unitCrud.DataContext.shipping_stockup_detail.AsNoTracking().Where(searchParameters.QueryModel);
                    // Stock-up rows are limited to this order, and rows with STOCKUP_QTY not above
                    // PICKED_QTY are dropped. An order line counts as open while ORDER_QTY -
                    // SHIPPED_QTY - PICKED_QTY - ALLOCATED_QTY > 0. For example, 10 ordered, 3
                    // picked and 7 allocated leaves 0, so that line gets no more allocation.
                    var stockupList = stockuplist.Where(q => q.STOCKUP_QTY > q.PICKED_QTY).ToList();

                    //! 出库明细未完成行数
                    shippingOrderDetailList = outDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderidv && q.ORDER_QTY - q.SHIPPED_QTY - q.PICKED_QTY - q.ALLOCATED_QTY > 0).ToList();
                    #region 汇总的货品行
                    #region 新的备货方案
                    //! 新方案：把备货明细的LINE_ID建立成集合，用库存循环查找，符合的优先分配，分配的数量与备货数量的加总相同时，把备货明细参数传入查找

                    var quantity = Convert.ToDecimal(qty);
                    // quantity is the budget for this scan. It is consumed across all SKUs and
                    // lines. Stock-up rows are grouped by SKU and processed in ascending SKU_ID
                    // order.
                    var stockupgroup = stockupList.GroupBy(p => p.SKU_ID).OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.ToList());
                    #region 优先判断

                    var skuIds = stockupList.Select(p => p.SKU_ID).Distinct().ToList();
                    var invskuids = invlist.Select(p => p.SKU_ID).Distinct().ToList();
                    // oSkuids are the SKUs that have both open stock-up rows and matching scanned
                    // inventory.
                    var oSkuids = skuIds.Intersect(invskuids);






                    // With isMustUniqueSku, the scan must resolve to a single SKU; two or more
                    // candidates abort the allocation.
                    if (oSkuids.Count() > 1 && isMustUniqueSku == true)
                    {
                        throw new BusinessException("匹配到多个货品,无法备货执行".R());
                    }
                    #endregion
                    #endregion

                    // These SKU rules are read for the order's OWNER_ID, not SKU_OWNER_ID. They
                    // are used only to decide whether stock-up may exceed the planned quantity.
                    var skuidRules = _repo.GetByQuery<sku_rule>(q => q.OWNER_ID == ownerModel.OWNER_ID && skuIds.Contains(q.SKU_ID), true);



                    //! 生成择取库存明细
                    List<shipping_pick_detail> outPickList = new List<shipping_pick_detail>();
                    // locDic caches the pick-to location for each source LOC, so GetPickToLoc runs
                    // once per location in this call.
                    Dictionary<string, string> locDic = new Dictionary<string, string>();
                    // stockupCount counts stock-up rows not yet visited. It reaches zero only when
                    // every fetched row has been visited, and only then can the over-allocation
                    // rule apply.
                    int stockupCount = stockupList.Count;

                    foreach (var fItemStockup in stockupgroup)
                    {

                        sku_rule single = skuidRules.FirstOrDefault(q => q.SKU_ID == fItemStockup.Value.FirstOrDefault().SKU_ID);
                        #region 拼接条件
                        SearchParameters lineParameter = new SearchParameters();
                        // proitems lists every shipping_stockup_detail property except the
                        // must-match fields, sorted by name. Their values on a stock-up row become
                        // equality filters on inventory, so the allocated stock carries the same
                        // attributes as the planned row.
                        var proitems = typeof(shipping_stockup_detail).GetProperties().Where(p => stockupfieldList.Contains(p.Name) == false).OrderBy(p => p.Name);
                        var lineIds = fItemStockup.Value.Select(p => p.LINE_ID).Distinct().ToList();
                        // Only open order lines that have stock-up rows in this SKU group are
                        // visited, in LINE_ID order. Stock-up rows whose line is no longer open
                        // are skipped.
                        var stockupDetailLines = shippingOrderDetailList.Where(line => lineIds.Contains(line.LINE_ID)).OrderBy(p => p.LINE_ID);
                        foreach (var stockupDetailItem in stockupDetailLines)
                        {
                            //! 出库明细行对应的备货明细
                            var lineStockupList = fItemStockup.Value.Where(p => p.LINE_ID == stockupDetailItem.LINE_ID).ToList();
                            // currentItemQty starts as the line's total planned quantity, not the
                            // single row's. So the first row of a line may allocate the whole line
                            // total under its own attribute filter. Once the total reaches zero,
                            // the row loop breaks and the line's other rows are not visited.
                            decimal currentItemQty = lineStockupList.Sum(p => p.STOCKUP_QTY ?? 0);

                            foreach (var stockupItem in lineStockupList)
                            {
                                stockupCount--;

                                lineParameter = new SearchParameters();
                                foreach (var proitem in proitems)
                                {
                                    string val = string.Empty;
                                    // A property that is null on the row adds no condition, so
                                    // inventory may hold any value there.
                                    if (proitem.GetValue(stockupItem) != null)
                                    {
                                        // For force-match fields, the scanned value replaces the
                                        // row's value. If that field was not scanned, val stays
                                        // empty and the null-matching branch below is taken.
                                        if (forceMatch != null && forceMatch.Contains(proitem.Name))
                                        {
                                            var forcePropItem = scandic.FirstOrDefault(p => p.Key == proitem.Name);
                                            val = forcePropItem.Value;

                                        }
                                        else if (proitem.GetValue(stockupItem) != null)
                                        {
                                            if (!string.IsNullOrEmpty(proitem.GetValue(stockupItem)?.ToString()))
                                            {
                                                val = proitem.GetValue(stockupItem)?.ToString();
                                            }
                                        }

                                        if (!string.IsNullOrEmpty(val))
                                        {
                                            // Non-empty values are converted to the property's
                                            // type, so the comparison is between typed values. A
                                            // string that does not convert throws and rolls back
                                            // the allocation.
                                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(proitem.Name, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Convert.ToDateTime(val)));

                                            }
                                            else if (proitem.PropertyType == typeof(decimal?) || proitem.PropertyType == typeof(decimal))
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(proitem.Name, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Convert.ToDecimal(val)));
                                            }
                                            else if (proitem.PropertyType == typeof(int?) || proitem.PropertyType == typeof(int))
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(proitem.Name, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Convert.ToInt32(val)));
                                            }
                                            else
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(proitem.Name, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, val));

                                            }
                                        }
                                        else
                                        {

                                            // An empty value, meaning a blank string on the row or
                                            // an unscanned force-match field, must match an empty
                                            // inventory value. Typed fields require null. String
                                            // fields add both a null and an empty-string condition
                                            // under one OrGroup named after the field.
                                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(proitem.Name, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, null));

                                            }
                                            else if (proitem.PropertyType == typeof(decimal?) || proitem.PropertyType == typeof(decimal))
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(proitem.Name, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, null));
                                            }
                                            else if (proitem.PropertyType == typeof(int?) || proitem.PropertyType == typeof(int))
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(proitem.Name, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, null));
                                            }
                                            else
                                            {
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = proitem.Name, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = null, OrGroup = proitem.Name });
                                                lineParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = proitem.Name, Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = string.Empty, OrGroup = proitem.Name });
                                            }
                                        }
                                    }
                                }
                                // These are the candidate stock rows for this stock-up row:
                                // in-memory inventory matching the row's attributes, the group's
                                // SKU, positive availability and PROHIBIT_OUTBOUND = "N". Rows
                                // drained by earlier allocations drop out through AVAILABLE_QTY >
                                // 0.
                                List<vinventory> tempInvList = invlist.AsQueryable().Where(lineParameter.QueryModel).Where(line => line.SKU_ID == fItemStockup.Value.FirstOrDefault().SKU_ID).Where(q => q.AVAILABLE_QTY > 0 && q.PROHIBIT_OUTBOUND == "N").ToList();
                                if (tempInvList.Count == 0)
                                {
                                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("未获取到库存信息".R());
                                }



                                //! 备货最大可超配
                                //! 可以超量备货,商品规则维度优先，出库单优先
                                //! 如果商品维度有数据，且可以超量备货，则超出数量不管，如果商品维度没有数据，则读出库单数据
                                if (StockupCanExceed(single) && stockupCount == 0)
                                {
                                    currentItemQty = tempInvList.Sum(q => q.AVAILABLE_QTY) ?? 0;

                                }
                                //! 该次备货数超额
                                if (currentItemQty > quantity)
                                {
                                    // The target is capped to the remaining scan budget. For
                                    // example, with 10 planned on the line and qty 4, only 4 are
                                    // allocated.
                                    currentItemQty = quantity;
                                }
                                var invQty = tempInvList.Sum(q => q.AVAILABLE_QTY);
                                // After capping, the target may not exceed candidate stock. The
                                // budget is then charged before allocating, so quantity already
                                // reflects this row while the inventory loop runs.
                                if (currentItemQty > (invQty ?? 0) && invQty.HasValue)
                                {
                                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("拣货数量大于可拣货库存数量".R());
                                }

                                //! 剩余备货数
                                quantity = quantity - currentItemQty;



                                // Inventory rows are consumed in the order the filter returns
                                // them. Each row gives the smaller of its availability and the
                                // remaining target.
                                foreach (vinventory inv in tempInvList)
                                {
                                    if (!locDic.ContainsKey(inv.LOC))
                                    {


                                        locDic.Add(inv.LOC, ouCommMethod.GetPickToLoc(inv.LOC, unitycontainer, false));
                                    }



                                    // The pick row starts from the inventory row's matching
                                    // fields. It then takes the order id, line id, SKU name, pack
                                    // and units from the order line, with picked, reviewed and
                                    // shipped quantities set to zero.
                                    shipping_pick_detail pickModel = inv.MapData<vinventory, shipping_pick_detail>(new shipping_pick_detail());
                                    pickModel.ORDER_STATUS_SC = OrderStatus.New;
                                    pickModel.SHIPPING_ORDER_ID = stockupDetailItem.SHIPPING_ORDER_ID;
                                    pickModel.ORDER_LINE_ID = stockupDetailItem.LINE_ID;

                                    pickModel.SKU_NAME = stockupDetailItem.SKU_NAME;
                                    pickModel.PACK_ID = stockupDetailItem.PACK_ID;
                                    pickModel.PACK_QTY = stockupDetailItem.PACK_QTY;
                                    pickModel.UOM_ID = stockupDetailItem.UOM_ID;
                                    pickModel.EA_UOM_ID = stockupDetailItem.EA_UOM_ID;

                                    pickModel.PICKED_QTY = 0;
                                    pickModel.REVIEWED_QTY = 0;
                                    pickModel.SHIPPED_QTY = 0;
                                    pickModel.TO_LOC = locDic[inv.LOC];
                                    // A scanned to-pallet or to-case replaces the inventory's own
                                    // LPN or case on every pick row of this call.
                                    pickModel.TO_LPN_ID = !string.IsNullOrEmpty(tolpnid) ? tolpnid : inv.LPN_ID;
                                    pickModel.TO_CASE_ID = !string.IsNullOrEmpty(tocaseid) ? tocaseid : inv.CASE_ID;
                                    // A unit on the stock-up row overrides the line's unit. The
                                    // pack quantity comes from the row when it is positive,
                                    // otherwise from the SKU pack found through the line's
                                    // PACK_ID.
                                    if (!string.IsNullOrEmpty(stockupItem.UOM_ID))
                                    {
                                        pickModel.UOM_ID = stockupItem.UOM_ID;
                                        if (stockupItem.PACK_QTY > 0)
                                        {
                                            pickModel.PACK_QTY = stockupItem.PACK_QTY ?? 0;
                                        }
                                        else
                                        {
                                            skupackservice.Init(stockupDetailItem.PACK_ID);
                                            pickModel.PACK_QTY = skupackservice.GetPackByUom(stockupItem.UOM_ID).PACK_QTY ?? 0;
                                        }
                                    }

                                    // A PICK_ID carried over from inventory is kept; otherwise the
                                    // next number is drawn. The id also goes into guids, so the
                                    // pick stage can reload exactly these rows.
                                    if (string.IsNullOrEmpty(pickModel.PICK_ID))
                                    {
                                        pickModel.PICK_ID = nextnumgen.GenNextNumStr("SHIPPING_PICK_DETAIL", wh);
                                    }

                                    // Trace with target 10 and candidate rows of 6 and 8. The
                                    // first row gives 6 (target 4, row 0). The second gives 4 (row
                                    // 8 -> 4, target 0), and the loop stops. The order line's
                                    // ALLOCATED_QTY grows by the same amounts.
                                    if (currentItemQty >= (inv.AVAILABLE_QTY ?? 0))
                                    {
                                        pickModel.ALLOCATED_QTY = inv.AVAILABLE_QTY;
                                        currentItemQty = CommonMethod.GetDecReduce(currentItemQty, inv.AVAILABLE_QTY);
                                        stockupDetailItem.ALLOCATED_QTY = CommonMethod.GetDecPlus(stockupDetailItem.ALLOCATED_QTY, inv.AVAILABLE_QTY);
                                        inv.AVAILABLE_QTY = 0;
                                    }
                                    else
                                    {
                                        pickModel.ALLOCATED_QTY = currentItemQty;
                                        stockupDetailItem.ALLOCATED_QTY = CommonMethod.GetDecPlus(stockupDetailItem.ALLOCATED_QTY, currentItemQty);
                                        inv.AVAILABLE_QTY = (inv.AVAILABLE_QTY ?? 0) - currentItemQty;
                                        currentItemQty = 0;
                                    }

                                    // pickUdf, when passed, is applied to every pick row after its
                                    // quantities are set.
                                    if (pickUdf != null)
                                    {
                                        pickModel.Extend(pickUdf);
                                    }

                                    //! 填充公共字段数据
                                    this.AutoFillModelData(pickModel);
                                    // Each pick row is queued for insert and also posted as an
                                    // Allocate inventory transaction through unitCrud, inside the
                                    // same transaction.
                                    outPickList.Add(pickModel);
                                    //! 更新库存数据
                                    InvTransRecord.ExecuteSpInventory(unitCrud, pickModel, "shipping_pick_detail", "N", InvOperationType.Allocate, Convert.ToDecimal(pickModel.ALLOCATED_QTY));
                                    //! 备货执行更新当课guid集合
                                    guids.Add(pickModel.PICK_ID);
                                    if (currentItemQty == 0)
                                    {
                                        break;
                                    }
                                }
                                // The row loop stops when either the scan budget or this line's
                                // target is spent. The checks below then stop the line and SKU
                                // loops once quantity is zero.
                                if (quantity == 0 || currentItemQty == 0)
                                {
                                    break;
                                }
                            }
                            if (quantity == 0)
                            {
                                break;
                            }
                        }
                        if (quantity == 0)
                        {
                            break;
                        }
                        #endregion
                    }
                    //! 备货数未能平衡,批次不一致，数量配错，库存不足
                    if (quantity > 0)
                    {
                        // Budget left after all SKUs means the scan asked for more than the open
                        // stock-up rows and matching stock could cover, so the whole allocation is
                        // rolled back.
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("拣货数量大于可拣货数量".R());
                    }
                    #endregion




                    #region 更新Picke_detail
                    // New pick rows are inserted, and each open order line that received
                    // allocation has its status recalculated. ALLOCATED_QTY on these line entities
                    // was already raised inside the loop.
                    if (outPickList.Count > 0)
                    {
                        unitCrud.DataContext.shipping_pick_detail.AddRange(outPickList);
                        //! LineId集合
                        List<decimal?> lineids = outPickList.Select(p => p.ORDER_LINE_ID).Distinct().ToList();
                        foreach (shipping_order_detail detailItem in shippingOrderDetailList.Where(q => lineids.Contains(q.LINE_ID)).ToList())
                        {
                            detailItem.ORDER_STATUS_SC = ouCommMethod.GetShippingOrderDetailStatus(detailItem.SHIPPING_ORDER_ID, detailItem.LINE_ID, unitycontainer, detailItem);
                            detailItem.ConvertNULL(true);
                            this.AutoFillModelData(detailItem);
                            outDetailCrud.Update(detailItem);
                        }
                    }
                    else
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("未能生成拣货明细".R());
                    }
                    #endregion

                    // unitCrud.Commit saves the inserts, line updates and inventory postings, and
                    // then the database transaction commits. Both must succeed for the allocation
                    // to persist.
                    unitCrud.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failure anywhere in the allocation undoes it and returns at once, so
                    // neither status update nor picking runs.
                    transaction.Rollback();
                    result = JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = "WebApiService_000138,".R() + ex.Message }, false);
                    return result;
                }
                finally
                {
                    transaction.Dispose();
                }

                #region 新的逻辑
                // From here on, the allocation is committed. Later failures are collected into
                // ecResult and do not undo it. The order id is split on commas, so
                // UpdateOrderStatus gets one SyncResult per id.
                List<SyncResult> syncResultList = new List<SyncResult>();
                //! 更新出库状态
                string updateResult = ouFunc.UpdateOrderStatus(shippingorderidv, OrderOptionStep.Allocate, false, shippingorderidv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(q => new SyncResult() { ORDER_ID = q }).ToList(), wh);
                if (!string.IsNullOrEmpty(updateResult))
                {
                    ecResult += "WebApiService_000107:".R() + updateResult;
                }
                #region 自动拣货
                // The container is resolved again, and the pick stage works through its own unit
                // of work, unitCrudForPick, with its own transaction.
                unitycontainer = UnityTool.GetUnityContainer(ref wh);
                #region 服务容器
                var outpickdetailCrud = unitycontainer.Resolve<CrudRepository<shipping_pick_detail>>();
                var unitCrudForPick = unitycontainer.Resolve<UnitOfWork<scmwmsContext>>();

                var outboundfunc = unitycontainer.Resolve<OutboundFunction>();
                List<shipping_pick_detail> attachedList = new List<shipping_pick_detail>();
                var containerService = unitycontainer.Resolve<ShippingContainerService>();
                #endregion

                //! 关闭EF自动扫描更改
                unitCrudForPick.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                // This reloads only the pick rows created above (PICK_ID in guids) that still
                // carry allocation.
                var pickModelList = outpickdetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderidv && guids.Contains(q.PICK_ID) && q.ALLOCATED_QTY > 0).ToList();
                try
                {
                    var userinfo = UserContext.GetLoginUser();
                    //! 拣货事务
                    var transactionForPick = unitCrudForPick.DataContext.Database.BeginTransaction();
                    try
                    {
                        //! 指定数量分配
                        decimal? totalShippedQty = string.IsNullOrEmpty(qty) ? pickModelList.Sum(p => p.ALLOCATED_QTY) : (Convert.ToDecimal(qty) > 0 ? Convert.ToDecimal(qty) : pickModelList.Sum(p => p.ALLOCATED_QTY));

                        foreach (var pickModel in pickModelList)
                        {
                            // Each row is copied before its quantity is trimmed. The loaded entity
                            // keeps its ALLOCATED_QTY and is the one passed to the container
                            // binding.
                            var cModel = pickModel.MapData<shipping_pick_detail, shipping_pick_detail>(new shipping_pick_detail());
                            // Example with pick quantity 5 and rows of 3 and 4: the first row is
                            // picked in full (5 -> 2), the second is picked with 2, and the loop
                            // stops.
                            if (totalShippedQty >= cModel.ALLOCATED_QTY)
                            {
                                totalShippedQty = CommonMethod.GetDecReduce(totalShippedQty, cModel.ALLOCATED_QTY);
                            }
                            else
                            {
                                cModel.ALLOCATED_QTY = totalShippedQty;
                                totalShippedQty = 0;
                            }



                            // ExecutePickInfo reports each row as a SyncResult. Rows with IS_OK =
                            // "N" become error text after the transaction.
                            var retnt = outboundfunc.ExecutePickInfo(unitycontainer, unitCrudForPick, cModel, userinfo.UserID, wh, false);
                            syncResultList.Add(retnt);
                            // Rows are kept for container binding only when a container was
                            // scanned.
                            if (!string.IsNullOrEmpty(shippingcontainerid))
                            {
                                attachedList.Add(pickModel);
                            }
                            if (totalShippedQty == 0)
                            {
                                break;
                            }

                        }
                        unitCrudForPick.Commit(true);

                        //! 触发出库容器绑定
                        if (!string.IsNullOrEmpty(shippingcontainerid) && attachedList.Any())
                        {
                            // Change detection is switched back on for the binding. traderPartner
                            // is non-null here because a scanned container already required a
                            // customer, and each bound row's OWNER_ID is set to that customer.
                            unitCrudForPick.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;

                            attachedList.ForEach(q => q.OWNER_ID = traderPartner.CUSTOMER_ID);
                            containerService.SetData(shippingcontainerid, traderPartner.CUSTOMER_ID);

                            containerService.Attached(attachedList, true);
                        }
                        unitCrudForPick.Commit(true);
                        // A failure anywhere in picking or binding rolls back only this pick
                        // transaction and is recorded as a failed SyncResult.
                        transactionForPick.Commit();
                    }
                    catch (Exception se)
                    {
                        transactionForPick.Rollback();
                        syncResultList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = se.Message });
                    }
                    finally
                    {
                        transactionForPick.Dispose();
                    }


                    // Failed pick results are joined with ';' into one message.
                    var errorList = syncResultList.Where(p => p.IS_OK == "N").ToList();
                    if (errorList.Count > 0)
                    {
                        ecResult += string.Format("WebApiService_000139".R(), string.Join(";", errorList.Select(p => p.ERROR_MSG).ToArray()));
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the pick transaction, such as reading the login user, are
                    // also collected rather than thrown.
                    ecResult += "WebApiService_000140:".R() + ex.Message;
                }
                #endregion

                //! 更新出库单状态

                updateResult = ouFunc.UpdateOrderStatus(shippingorderidv, OrderOptionStep.Pick, false, shippingorderidv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(q => new SyncResult() { ORDER_ID = q }).ToList(), wh);
                // The Pick status refresh runs even when picking failed, and its result text joins
                // the other errors.
                if (!string.IsNullOrEmpty(updateResult))
                {
                    ecResult += "WebApiService_000107:".R() + updateResult;
                }
                #endregion

                // Any collected text makes the call report N, although the allocation and any
                // successful picks stay saved.
                if (!string.IsNullOrEmpty(ecResult))
                {
                    result = JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = ecResult }, false);
                }
                else
                {
                    var apiresult = new WebApiResult();

                    //! 获取备货明细
                    unitycontainer = UnityTool.GetUnityContainer(ref wh);
                    // The order's stock-up rows are read again to decide where the operator goes
                    // next.
                    var outStockuDetailCrud = unitycontainer.Resolve<CrudRepository<shipping_stockup_detail>>();
                    var stockupdetaillist = outStockuDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderidv);
                    if (stockupdetaillist.Count > 0)
                    {
                        //! 查询完成
                        if (stockupdetaillist.Any(d => d.STOCKUP_QTY - d.PICKED_QTY > 0))
                        {
                            apiresult.CHN_STATUS = "N";
                            //! 当前位置未备完
                            if (stockupdetaillist.ToList().Where(d => d.LOC == loc && (d.STOCKUP_QTY - d.PICKED_QTY) > 0).Sum(p => p.STOCKUP_QTY - p.PICKED_QTY) > 0)
                            {
                                apiresult.NEXT_LOC = loc;
                                apiresult.STATUS = "N";
                            }
                            else
                            {
                                apiresult.STATUS = "Y";
                                // The next location is the lowest LOC with remaining quantity. For
                                // example, with remaining rows at B and A and none at the scanned
                                // location, NEXT_LOC is A.
                                apiresult.NEXT_LOC = stockupdetaillist.Where(d => d.STOCKUP_QTY - d.PICKED_QTY > 0).OrderBy(d => d.LOC).FirstOrDefault().LOC;
                            }
                        }
                        else
                        {
                            // CHN_STATUS "Y" is set only when no stock-up line of the order has
                            // quantity left to pick.
                            apiresult.CHN_STATUS = "Y";
                            apiresult.STATUS = "Y";
                        }
                        apiresult.EXEC_RESULT = "Y";
                        apiresult.ERROR_MSG = "WebApiService_000141".R();
                    }
                    else
                    {
                        // An order with no stock-up rows at all reports N, even though allocation
                        // and picking were saved.
                        apiresult.EXEC_RESULT = "N";
                        apiresult.ERROR_MSG = "WebApiService_000142".R();
                    }
                    #region CM
                    // A performance record is written only on success, with known users and at
                    // least one open order line. It uses the first open line's SKU and the
                    // requested qty, and a failure here is only logged.
                    if (apiresult.EXEC_RESULT == "Y" && userlist.Count > 0 && shippingOrderDetailList.Count > 0)
                    {
                        try
                        {
                            InsertUserPerformance(userlist, shippingOrder.SHIPPING_ORDER_ID, "", shippingOrder.OWNER_ID, shippingOrderDetailList.First().SKU_ID, "20", "PK", "RF", Convert.ToDecimal(qty), unitycontainer);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo("WebApiService_000143:".R() + ex.Message);
                        }

                    }
                    #endregion
                    result = JsonConvert.JsonSerializer(apiresult, false);
                    return result;
                }

            }
            catch (Exception ex)
            {
                // This catches failures outside the allocation transaction, such as the validation
                // exceptions above, and returns them as N with the exception message.
                result = JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = "WebApiService_000144：".R() + ex.Message.ToString() }, false);
            }




            // Reached after the outer catch or when collected errors set result; the success path
            // has already returned.
            return result;
        }

	}
}
