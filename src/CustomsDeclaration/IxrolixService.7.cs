using AutoMapper;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Log;
using SCM.Contract.Log.Enum;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ApiParam;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Param.AddAndUpdate;
using SCM.WMS7.DTO.Url.WebUrl;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class IxrolixService
    {
#if CANNOT_COMPILE // never called; UnitOfWorkWrap.AddTryFinallyAction/AddTryCatchAction/RepeatActionExInvoke are written nowhere in the tree
        /// <summary>
        /// 同步运单(海关)单据
        /// </summary>
        /// <param name="needExecOrderIds">订单Ids</param>
        public List<SyncResult> SaveShippintProcess(List<string> needExecOrderIds, string userId, List<shipping_process_list> shippingprocessList,
            Dictionary<string, int> shippingProcessDic, List<shipping_process> shippingProcess)
        {
            var resList = new List<SyncResult>();
            var _unitOfWorkWrap = new UnitOfWorkWrap<scmwmsContext>(_repo);
            // The pools are closed both after normal completion and when an exception is caught.
            _unitOfWorkWrap.AddTryFinallyAction(
                () => { _unitOfWorkWrap.ClosePool(); _repo.ClosePool(); }
            );
            _unitOfWorkWrap.AddTryCatchAction(
                (ex) => { _unitOfWorkWrap.ClosePool(); _repo.ClosePool(); }
            );
            // The whole check and posting block runs through RepeatActionExInvoke.
            UnitOfWorkWrap<scmwmsContext>.RepeatActionExInvoke(() =>
            {
                List<v_shipping_detail_list> shippingOrderDetailLst = _repo.GetByQuery<v_shipping_detail_list>(
                        d => needExecOrderIds.Contains(d.SHIPPING_ORDER_ID), true, true);
                //所有订单明细
                if (shippingOrderDetailLst.Any())
                {
                    List<string> skuids = shippingOrderDetailLst.Select(r => r.SKU_ID).Distinct().ToList();
                    List<string> ownerids = shippingOrderDetailLst.Select(r => r.SKU_OWNER_ID).ToList();
                    // SKU rules and inventory are each loaded once for all lines and then filtered
                    // in memory per line, which avoids a query per line.
                    List<sku_rule> skus = _repo.GetByQuery<sku_rule>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), true, true);
                    DateTime now = DateTime.Now;
                    List<vinventory> inventory = _repo.GetByQuery<vinventory>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), true, true);
                    var updateWarningKeys = new List<string>() { "WH_ID", "SHIPPING_ORDER_ID", "LINE_ID", "SKU_NAME", "PACK_ID", "UOM_ID", "UOM_NAME", "ORDER_STATUS_SC", "GROSS_WGT", "NET_WGT",
                        "VOLUME","CREATED_BY","CREATED_DATE","UPDATED_DATE","UPDATED_BY"};
                    foreach (var item in shippingOrderDetailLst)
                    {
                        var sku = skus.FirstOrDefault(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID);
                        // Only SKUs whose IS_SHELF_LIFE is exactly "Y" are checked; other lines
                        // get no warning update.
                        if (sku != null && !string.IsNullOrEmpty(sku.IS_SHELF_LIFE) && sku.IS_SHELF_LIFE.Equals("Y"))
                        {
                            decimal? limitDay = sku.SHELF_LIFE_OT_DAYS;
                            SearchParameters searchParameters = new SearchParameters();
                            // The listed field names are passed to ClearProperties before the item
                            // is used as the template for the inventory filter built next.
                            item.ClearProperties<v_shipping_detail_list>(updateWarningKeys.ToArray());//替换掉所有属性
                            CommonMethod.GetSqlWhereByModel<v_shipping_detail_list, vinventory>(searchParameters, item, "", false, false, false, true);
                            // Only inventory with positive available quantity is considered.
                            searchParameters.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.Greater, 0));
                            List<vinventory> invItems = inventory.AsQueryable().Where(searchParameters.QueryModel, "").ToList();
                            item.WARNING_STATUS = 0;
                            if (invItems != null && invItems.ToList().Count > 0)
                            {
                                foreach (var invItem in invItems)
                                {
                                    if (invItem.EXPIRE_DATE != null)
                                    {
                                        if (invItem.EXPIRE_DATE != null)
                                        {
                                            // Days left are rounded to the nearest whole day by
                                            // Convert.ToInt32, not cut off. For example, 9.6 days
                                            // becomes 10, so against a limit of 10 the line
                                            // passes. A null limitDay makes the comparison false,
                                            // so the row counts as passing.
                                            if ((decimal)Convert.ToInt32((invItem.EXPIRE_DATE.Value.Subtract(now).TotalDays)) < limitDay)
                                            {
                                                item.WARNING_STATUS = 30;
                                                resList.Add(new SyncResult
                                                {
                                                    IS_OK = "N",
                                                    DATA_ID = item.SHIPPING_ORDER_ID,
                                                    DATA_LINE_ID = item.LINE_ID.ToString(),
                                                    OTHER_INFO = item.SKU_ID,
                                                    ERROR_MSG = "失效日期低于出库保质期天数"
                                                });
                                                // The first failing inventory row sets the line to
                                                // 30 and stops the loop. A 20 set by an earlier row
                                                // is overwritten, so any one short-dated row flags
                                                // the line.
                                                break;
                                            }
                                            else
                                            {
                                                item.WARNING_STATUS = 20;
                                                // When an expiry date exists it decides alone; the
                                                // production-date check below runs only for rows
                                                // with no expiry date.
                                                continue;
                                            }
                                        }
                                    }
                                    //按生产日期判断
                                    if (invItem.PRODUCE_DATE != null)
                                    {
                                        // The expiry is derived as production date plus
                                        // SHELF_LIFE_DAYS, with 0 used when that is null. For
                                        // example, produced 100 days ago with 120 days of shelf
                                        // life leaves 20 days, which is flagged under a 30-day
                                        // limit.
                                        if ((decimal)Convert.ToInt32((invItem.PRODUCE_DATE.Value.AddDays((Convert.ToDouble(sku.SHELF_LIFE_DAYS.HasValue ? sku.SHELF_LIFE_DAYS : 0))).Subtract(now).TotalDays)) < limitDay)
                                        {
                                            item.WARNING_STATUS = 30;
                                            resList.Add(new SyncResult
                                            {
                                                IS_OK = "N",
                                                DATA_ID = item.SHIPPING_ORDER_ID,
                                                DATA_LINE_ID = item.LINE_ID.ToString(),
                                                OTHER_INFO = item.SKU_ID,
                                                ERROR_MSG = "生产日期低于出库保质期天数"
                                            });
                                            break;
                                        }
                                        else
                                        {
                                            item.WARNING_STATUS = 20;
                                        }
                                    }
                                }
                            }
                            // Status 0 means no inventory row gave a verdict: either no row had
                            // positive available quantity, or none had an expiry or production
                            // date.
                            if (item.WARNING_STATUS == 0)
                            {
                                item.WARNING_STATUS = 30;
                                resList.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA_ID = item.SHIPPING_ORDER_ID,
                                    DATA_LINE_ID = item.LINE_ID.ToString(),
                                    OTHER_INFO = item.SKU_ID,
                                    ERROR_MSG = "库存无可用量"
                                });
                            }
                            // Only the warning status and audit fields of this one line, keyed by
                            // order and line, are written.
                            _unitOfWorkWrap.BatchUpdate<shipping_order_detail>(new QueryModel()
                            {
                                Items = new List<ConditionItem>() {
                                    new ConditionItem(){ Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Equal,Value = item.SHIPPING_ORDER_ID },
                                    new ConditionItem(){ Field = "LINE_ID", Method = QueryMethod.Equal,Value = item.LINE_ID }
                                }
                            }, n => new shipping_order_detail()
                            {
                                WARNING_STATUS = item.WARNING_STATUS,
                                UPDATED_DATE = DateTime.Now,
                                UPDATED_BY = userId
                            });
                        }
                    }
                }
                //shipping流程过账
                var processList = shippingprocessList.Where(w => needExecOrderIds.Contains(w.ORDER_ID) && shippingProcessDic.Values.Contains(w.EXECUTE_OPSTEP_SC)).ToList();
                // Every order with a header row gets its flow status rewritten, even when it has
                // no pending step to complete.
                foreach (var item in shippingProcess.Where(w => needExecOrderIds.Contains(w.ORDER_ID)).ToList())
                {
                    var proceesslistitem = processList.Where(w => w.ORDER_ID == item.ORDER_ID).ToList();
                    // A non-zero dictionary value limits the order to that single step. A zero or
                    // missing value keeps every step of the order whose code appears anywhere
                    // among the dictionary values.
                    if (shippingProcessDic.ContainsKey(item.ORDER_ID) && shippingProcessDic[item.ORDER_ID] != 0)
                    {
                        proceesslistitem = proceesslistitem.Where(w => w.EXECUTE_OPSTEP_SC == shippingProcessDic[item.ORDER_ID]).ToList();
                    }
                    if (proceesslistitem.Count > 0)
                    {
                        foreach (var item2 in proceesslistitem)
                        {
                            item2.PROCESS_STATUS = ProcessStatus.Complete;
                            // An existing begin date is kept; it is set to now only if it is null
                            // or DateTime.MinValue.
                            item2.EXECUTE_B_DATE = item2.EXECUTE_B_DATE != null && item2.EXECUTE_B_DATE != DateTime.MinValue ? item2.EXECUTE_B_DATE : DateTime.Now;
                            item2.EXECUTE_E_DATE = DateTime.Now;
                            // Rows are matched by order and step code, so all rows sharing that
                            // pair get the same values.
                            _unitOfWorkWrap.BatchUpdate<shipping_process_list>(new QueryModel()
                            {
                                Items = new List<ConditionItem>() {
                                    new ConditionItem(){ Field = "ORDER_ID", Method = QueryMethod.Equal,Value = item2.ORDER_ID },
                                    new ConditionItem(){ Field = "EXECUTE_OPSTEP_SC", Method = QueryMethod.Equal,Value = item2.EXECUTE_OPSTEP_SC }
                                }
                            }, n => new shipping_process_list()
                            {
                                PROCESS_STATUS = item2.PROCESS_STATUS,
                                EXECUTE_B_DATE = item2.EXECUTE_B_DATE,
                                EXECUTE_E_DATE = item2.EXECUTE_E_DATE,
                                UPDATED_DATE = item2.EXECUTE_E_DATE,
                                UPDATED_BY = userId
                            });
                        }
                    }
                    // processList holds the same objects as shippingprocessList, so the step
                    // statuses just marked Complete are already seen when the flow status is
                    // computed here.
                    var flowStatus = CommonMethod.GetOperationFlowStatus(item.ORDER_ID, item.ORDER_OPERATION_FLOW,
                        shippingprocessList.Where(n => n.ORDER_ID == item.ORDER_ID).ToList(), "OT");
                    //流程过账
                    _unitOfWorkWrap.BatchUpdate<shipping_process>(new QueryModel()
                    {
                        Items = new List<ConditionItem>() {
                                    new ConditionItem(){ Field = "ORDER_ID", Method = QueryMethod.Equal,Value = item.ORDER_ID }
                                }
                    }, n => new shipping_process()
                    {
                        ORDER_OPERATION_FLOW = flowStatus,
                        UPDATED_DATE = DateTime.Now,
                        UPDATED_BY = userId
                    });
                }
            });
            // There is one entry per flagged line; lines that pass add nothing.
            return resList;
        }
#endif
    }
}
