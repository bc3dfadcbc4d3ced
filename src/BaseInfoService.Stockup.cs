/*
 * Checks a stock-up scan against open stock-up lines and reports how much can be prepared. The
 * scanned location, the shipping order (found by external id when no id is given) and the owner's
 * stock-up rule are checked first. Available inventory is then filtered by the scanned fields and
 * grouped into summed quantities. Group keys are built from the rule's tracking fields, and each
 * open stock-up line is matched to a group by the same key. The result carries SKU/pack JSON in ID
 * and, in QTY, the smaller of the outstanding and matched quantities. Any exception becomes an "N"
 * result instead of propagating.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Tools;
using System.Reflection;
using SCM.WMS7.DTO.Query.PO;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        public WebApiResult StockupScan(string shippingorderid, Dictionary<string, string> scandic, WHConfigQueryDTO wh, string externalid = "")
        {
            var webApiResult = new WebApiResult();
            var shippingOrderId = shippingorderid;
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            // Turns off EF's automatic change detection on this context, so property edits made
            // later are not picked up automatically.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            var shippingOrderCrud = unityContainer.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailCrud = unityContainer.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingOrderStockupCrud = unityContainer.Resolve<CrudRepository<shipping_stockup_detail>>();
            var stockupruledetailCrud = unityContainer.Resolve<CrudRepository<stockup_rule_detail>>();
            var vinventoryCrud = unityContainer.Resolve<CrudRepository<vinventory>>();
            var locationCrud = unityContainer.Resolve<CrudRepository<location>>();
            var sequenceGenService = unityContainer.Resolve<NextNumGenService>();
            var invTransRecord = unityContainer.Resolve<InvTransRecord>();
            var outboundfunction = unityContainer.Resolve<OutboundFunction>();
            var outboundcommonMethod = unityContainer.Resolve<OutboundCommonMethod>();
            var stockupruleCrud = unityContainer.Resolve<CrudRepository<stockup_rule>>();

            // Only when no order id is given is the external id used, and then only the first id
            // returned for it.
            if (string.IsNullOrEmpty(shippingOrderId) && !string.IsNullOrEmpty(externalid))
            {
                shippingOrderId = _outboundInfoService.GetIdByExtID(unityContainer, externalid).FirstOrDefault();
            }
            string errmsg = string.Empty;
            try
            {
                // A missing or empty LOC entry is the one check that returns "N" directly; the
                // later checks throw and are turned into "N" by the catch.
                string scanloc = scandic.ContainsKey("LOC") ? scandic["LOC"] : string.Empty; 
                if (string.IsNullOrEmpty(scanloc))
                {
                    webApiResult.EXEC_RESULT = "N";
                    webApiResult.ERROR_MSG = C.R("WebApiService_000131");
                    return webApiResult;
                }
                location locmodel = locationCrud.GetByID(scanloc);
                if (locmodel == null)
                    throw new BusinessException(C.R("WebApiService_000127"));


                UserLisenceMethod.UserLisenceExec<location>("PK", new List<location> { locmodel },wh);  //用户权限验证

                shipping_order shippingorderModel = shippingOrderCrud.GetByID(shippingOrderId);
                if (shippingorderModel == null)
                {
                    throw new BusinessException(C.R("WebApiService_000120"));
                }

                owner ownerModel = _ownerCrud.GetByID(shippingorderModel.OWNER_ID);
                if (ownerModel == null)
                {
                    throw new BusinessException(C.R("WebApiService_000121"));
                }
             
                // The owner's STOCKUP_RULE_ID selects both the rule header and its detail rows;
                // both must exist, with at least one detail row.
                var ruledetails = stockupruledetailCrud.GetByQuery(q => q.STOCKUP_RULE_ID == ownerModel.STOCKUP_RULE_ID).ToList();
                var rulemodel = stockupruleCrud.Get(d => d.STOCKUP_RULE_ID == ownerModel.STOCKUP_RULE_ID);
                if (ruledetails == null || ruledetails.Count == 0 || rulemodel == null)
                {
                    throw new BusinessException(C.R("WebApiService_000122"));
                }
                var stockupfieldList = new List<string>();
                // Fields flagged IS_STOCKUP_TRACKING form the grouping key on both the inventory
                // and the stock-up side.
                var trackingfieldlist = ruledetails.Where(w => w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();
                stockupfieldList = trackingfieldlist.Select(s => s.FIELD_ID).ToList();

                SearchParameters param = new SearchParameters();
                // One page of up to 99999 rows is read, restricted to inventory with positive
                // available quantity.
                param.PageInfo.PageSize = 99999;
                param.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
                string[] Daycolumn = null;
                // TRACKING_NO_VERIFICATION is a comma-separated list of field names whose values
                // are compared at day level, with blank entries dropped.
                if (!string.IsNullOrEmpty(rulemodel.TRACKING_NO_VERIFICATION))
                {
                    Daycolumn = rulemodel.TRACKING_NO_VERIFICATION.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                }
                foreach (var item in scandic)
                {
                    // Only scan keys that are IS_STOCKUP_SCAN fields of the rule become filters;
                    // other keys, including LOC unless it is such a field, are ignored. FIELD_ID
                    // must match the key exactly.
                    if (ruledetails.Where(w => w.IS_STOCKUP_SCAN.Equals("Y")).FirstOrDefault(f => f.FIELD_ID == item.Key) != null)//只有打包扫描字段才参与查询
                    {
                        if (!item.Key.Contains("_DATE"))
                            param.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.Equal, Value = item.Value });//不精确查询
                        // A date field gets a whole-day range instead, so 2024/05/03 matches values
                        // from 2024/05/03 inclusive up to 2024/05/04 exclusive.
                        if (item.Key.Contains("_DATE"))//时间要特殊处理  大于传入时间  小于传入时间+1
                        {
                            // An unparseable date throws here and ends in the catch as an "N"
                            // result.
                            param.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.GreaterThanEqual, Value = Convert.ToDateTime(item.Value).ToString("yyyy/MM/dd") });//不精确查询
                            param.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.LessThan, Value = Convert.ToDateTime(item.Value).AddDays(1).ToString("yyyy/MM/dd") });//不精确查询
                        }
                    }
                }
                var vinventorylist = vinventoryCrud.GetByPage(param).ToList();
                if (vinventorylist.Count == 0)
                {
                    throw new BusinessException(C.R("WebApiService_000129"));
                }
                // Maps each key to a one-entry dictionary: the first inventory row with that key
                // and the running total of AVAILABLE_QTY for the key.
                Dictionary<string, Dictionary<vinventory, decimal>> tobedelete = new Dictionary<string, Dictionary<vinventory, decimal>>();
                // Sorting by name fixes the concatenation order, and the stock-up side sorts the
                // same way, so equal values give equal keys; e.g. LOT_NO "L01" and SKU_ID "S1"
                // give "L01S1".
                var vinvProList = typeof(vinventory).GetProperties().Where(w => stockupfieldList.Contains(w.Name)).OrderBy(q => q.Name);

                foreach (var vinvmodel in vinventorylist)
                {
                    var vinvstr = string.Empty;
                    foreach (var proitem in vinvProList)
                    {
                        if (proitem.GetValue(vinvmodel) != null)
                        {

                            string vinvstrvalue = "";
                            // For day-level fields the scanned value replaces the row's own value,
                            // so rows differing only in that field share a key. If the scan lacks
                            // the field, the value is null; a date property then formats as
                            // 0001-01-01, and other types add nothing.
                            if (Daycolumn != null && Daycolumn.Contains(proitem.Name))//天级格式化字段
                            {
                                var item = scandic.FirstOrDefault(w => w.Key == proitem.Name);
                                vinvstrvalue = item.Value;
                            }
                            else
                            {
                                vinvstrvalue = proitem.GetValue(vinvmodel)?.ToString();
                            }


                            // Dates are reduced to yyyy-MM-dd so that the time of day never splits
                            // a key.
                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                            {
                                vinvstr += Convert.ToDateTime(vinvstrvalue).ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                vinvstr += vinvstrvalue;
                            }
                        }

                    }
                    if (!tobedelete.ContainsKey(vinvstr))
                    {
                        tobedelete.Add(vinvstr, new Dictionary<vinventory, decimal>() { { vinvmodel, vinvmodel.AVAILABLE_QTY.Value } });
                    }
                    else
                    {
                        var checkQty = tobedelete[vinvstr];
                        var checkmodel = tobedelete[vinvstr].FirstOrDefault().Key;

                        // A repeated key adds to the first row's total; rows of 5 and 3 with the
                        // same key give 8.
                        tobedelete[vinvstr][checkmodel] = tobedelete[vinvstr][checkmodel] + vinvmodel.AVAILABLE_QTY.Value;
                    }
                }

                List<shipping_stockup_detail> updateModels = new List<shipping_stockup_detail>();
                // Only lines still owing quantity (STOCKUP_QTY above PICKED_QTY) for the resolved
                // order are matched.
                var shippingstockupdetailModels = shippingOrderStockupCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId && q.STOCKUP_QTY - q.PICKED_QTY > 0).ToList();
                foreach (var shippingstockupModel in shippingstockupdetailModels)
                {
                    var shippingstockuplist = typeof(shipping_stockup_detail).GetProperties().Where(w => stockupfieldList.Contains(w.Name)).OrderBy(q => q.Name);

                    var key = string.Empty;
                    var vinvstrvalue2 = string.Empty;
                    foreach (var proitem in shippingstockuplist)
                    {
                        if (proitem.GetValue(shippingstockupModel) != null)
                        {
                            // This uses the same scanned day value as the inventory side, so the
                            // two keys agree on day-level fields.
                            if (Daycolumn != null && Daycolumn.Contains(proitem.Name))//天级格式化字段
                            {
                                var item = scandic.FirstOrDefault(w => w.Key == proitem.Name);
                                vinvstrvalue2 = item.Value;
                            }
                            else
                            {
                                vinvstrvalue2 = proitem.GetValue(shippingstockupModel)?.ToString();
                            }

                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                            {
                                key += Convert.ToDateTime(vinvstrvalue2).ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                key += vinvstrvalue2;
                            }
                        }
                    }
                    foreach (var pitem in tobedelete)
                    {
                        // The line takes the stock group whose key equals its own; keys are built
                        // from the same name-sorted fields on both sides.
                        if (pitem.Key == key)
                        {
                            var existmodel = updateModels.FirstOrDefault(f => f.LINE_ID == shippingstockupModel.LINE_ID);
                            if (existmodel == null)
                            {
                                // The matched group's total is stored as text in WH_ID on the
                                // loaded line; for a total of 8, WH_ID becomes "8".
                                shippingstockupModel.WH_ID = pitem.Value.FirstOrDefault().Value.ToString();

                                updateModels.Add(shippingstockupModel);
                            }
                            else
                            {
                                // A line already taken (same LINE_ID) adds this group's
                                // quantity, e.g. "8" plus 4 gives "12".
                                existmodel.WH_ID = (Convert.ToDecimal(existmodel.WH_ID) + pitem.Value.FirstOrDefault().Value).ToString();
                            }
                        }
                    }
                }

                // No open line matched any inventory group, so the result is "N" with message
                // 000146.
                if (updateModels.Count > 0)
                {
                    var returnapiresult = new WebApiResult();
                    var skuCrud = unityContainer.Resolve<CrudRepository<sku>>();
                    if (updateModels.Count > 0)
                    {
                        // Each distinct SKU of the matched lines is looked up, and its
                        // SKU_ID/PACK_ID pair is serialized as JSON into the result's ID. ID stays
                        // unset if no SKU row is found.
                        string[] skuids = updateModels.Select(s => s.SKU_ID).Distinct().ToArray();
                        var skulist = skuCrud.GetByQuery(q => skuids.Contains(q.SKU_ID)).ToList();
                        if (skulist.Count > 0)
                        {
                            List<SKU_PACK> result_skupack = new List<SKU_PACK>();
                            foreach (var skumodel in skulist)
                            {
                                result_skupack.Add(new SKU_PACK { SKU_ID = skumodel.SKU_ID, PACK_ID = skumodel.PACK_ID });
                            }
                            returnapiresult.ID = JsonEx.JsonConvert.JsonSerializer(result_skupack);
                        }
                    }

                    // Outstanding quantity is summed per line, and the matched stock is summed
                    // from the quantities stored in WH_ID.
                    var totalshippingqty = updateModels.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
                    var curstockupqty = updateModels.Sum(s => Convert.ToDecimal(s.WH_ID));

                    if (totalshippingqty > 0)
                    {
                        // A null difference counts as 0 and takes the first branch. Either branch
                        // returns "Y" with the smaller amount: needing 10 with 12 matched gives
                        // QTY "10", while needing 10 with 6 matched gives "6".
                        if (((curstockupqty - totalshippingqty) ?? 0) >= 0)
                        {
                            returnapiresult.EXEC_RESULT = "Y";
                            returnapiresult.QTY = totalshippingqty.ToString();
                            webApiResult = returnapiresult;
                            return webApiResult;
                        }
                        else
                        {
                            returnapiresult.EXEC_RESULT = "Y";
                            returnapiresult.QTY = curstockupqty.ToString();
                            webApiResult = returnapiresult;
                            return webApiResult;
                        }
                    }
                    else
                    {
                        // A non-positive outstanding total returns "N" with message 000145, and
                        // the SKU JSON built above is discarded.
                        webApiResult.EXEC_RESULT = "N";
                        webApiResult.ERROR_MSG = C.R("WebApiService_000145");
                        return webApiResult;
                    }
                }
                else
                {
                    webApiResult.EXEC_RESULT = "N";
                    webApiResult.ERROR_MSG = C.R("WebApiService_000146");
                    return webApiResult;
                }
            }
            catch (Exception ex)
            {
                // Errors thrown by the checks above also land here, so every failure is returned
                // as "N" with 000144 followed by the exception's message.
                webApiResult.EXEC_RESULT = "N";
                webApiResult.ERROR_MSG = C.R("WebApiService_000144：") + ex.Message.ToString();
                return webApiResult;
            }
        }
    }
}
