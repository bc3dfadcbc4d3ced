/*
 * Returns the stockup detail rows of one shipping order as DTOs, filtered by location, area
 * authorization and scanned field values. All repositories come from a work context built from the
 * warehouse configuration. The order and stockup rule are chosen and validated first; a search is
 * then built up. When scan values are given or isSearchInv is set, candidate rows must match
 * available inventory through concatenated field keys; otherwise every matching row is returned.
 * Results then get SKU names, logical locations, order-line quantities and UDF data, and are
 * sorted by an owner setting or by location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage_main.Service.Tools;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.Controllers.Api;
using SCM.RoleManage.DTO;
using System.Data;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.WebApp;
using SCM.Contract.Configration;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息维护服务
    /// </summary>
    public partial class BaseInfoService:BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 出库信息


        /// <summary>
        /// 根据出商品数
        /// </summary>
        /// <param name="shippingorderid">出库编号</param>
        /// <param name="fromloc">儲位</param>
        /// <param name="externalid">外部编号</param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> GetShippingStockupDetailByOrderAndScanInfo(string shippingorderid, string fromloc, Dictionary<string, string> scandic, WHConfigQueryDTO wh, string externalid = "", List<string> areaList=null,bool isSearchComplete=false,bool isSearchInv=false)
        {
            // cvt carries the intermediate values of this method, such as the order id, rule id
            // and id lists, from step to step.
            ClassMoveTos cvt = new ClassMoveTos();
            cvt.shippingorderid = shippingorderid;
            string jsrstr = string.Empty;
            // wh is passed by ref, so this call may replace the caller's configuration object;
            // every repository and service below is resolved from the returned context.
            IWmsWorkContext work = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<SCM.WMS7.Model.Models.shipping_stockup_detail> shippingstockupdetailCrud = work.Resolve<CrudRepository<SCM.WMS7.Model.Models.shipping_stockup_detail>>();
            CrudRepository<SCM.WMS7.Model.Models.shipping_order> shippingorderCrud = work.Resolve<CrudRepository<SCM.WMS7.Model.Models.shipping_order>>();
            CrudRepository<SCM.WMS7.Model.Models.vinventory> vinventoryCrud = work.Resolve<CrudRepository<SCM.WMS7.Model.Models.vinventory>>();
            CrudRepository<SCM.WMS7.Model.Models.stockup_rule_detail> stockupruledetailCrud = work.Resolve<CrudRepository<SCM.WMS7.Model.Models.stockup_rule_detail>>();
            CrudRepository<SCM.WMS7.Model.Models.location> locationCrud = work.Resolve<CrudRepository<SCM.WMS7.Model.Models.location>>();
            CrudRepository<SCM.WMS7.Model.Models.sku> skuCrud = work.Resolve<CrudRepository<SCM.WMS7.Model.Models.sku>>();

            OutboundInfoService outboundInfoService = work.Resolve<OutboundInfoService>();
            UnitOfWork<scmwmsContext> unitOfWork = work.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            CrudRepository<SCM.WMS7.Model.Models.stockup_rule> stockupruleCrud = work.Resolve<CrudRepository<SCM.WMS7.Model.Models.stockup_rule>>();
            CrudRepositoryBase crudRepositoryBase = work.Resolve<CrudRepositoryBase>();
            // Turns off automatic change detection on the context's tracker; this method only
            // reads.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // With no order id but an external id, the first id found for that external id is
            // used; if none is found, the id stays empty and the order lookup below throws.
            if (string.IsNullOrEmpty(cvt.shippingorderid) && !string.IsNullOrEmpty(externalid))
            {
                cvt.shippingorderid = outboundInfoService.GetIdByExtID(work, externalid).FirstOrDefault();
            }
            // The location is checked only when one is given; an unknown location throws before
            // the order is even read.
            if (!string.IsNullOrEmpty(fromloc))
            {
                if (locationCrud.GetByID(fromloc) == null)
                {
                    throw new BusinessException("WebApiService_000127".R());
                }
            }
            var ordermodel = shippingorderCrud.Get(q => q.SHIPPING_ORDER_ID == cvt.shippingorderid);
            if (ordermodel == null)
            {
                throw new BusinessException("WebApiService_000120".R());
            }
            // Order lines are loaded once, untracked, and used at the end to fill ORIGINAL_QTY,
            // ORDER_QTY and EXTERNAL_LINE_ID per result row.
            List<SCM.WMS7.Model.Models.shipping_order_detail> orderdetailmodel = unitOfWork.DataContext.shipping_order_detail.AsNoTracking().Where(n => n.SHIPPING_ORDER_ID == cvt.shippingorderid).ToList();

            #region 是否需要查询
            // Unless isSearchComplete is set, an order with no row where STOCKUP_QTY > PICKED_QTY
            // returns an empty list at once. For example, rows at 5/5 and 3/3 picked give an empty
            // result, and the owner and rule checks are never reached.
            if (!isSearchComplete)
            {
                if (!crudRepositoryBase.GetQueryableByQuery<shipping_stockup_detail>(n =>
                    n.SHIPPING_ORDER_ID == cvt.shippingorderid
                    && n.STOCKUP_QTY > n.PICKED_QTY).Any())
                {
                    return new List<ShippingStockupDetailQueryDTO>();
                }
            }
            #endregion
            // The order's owner must exist; its STOCKUP_RULE_ID is the fallback rule below.
            var ownermodel = _ownerCrud.GetByID(ordermodel.OWNER_ID);
            if (ownermodel == null)
            {
                throw new BusinessException("WebApiService_000121".R());
            }
            #region 查询货主单品配置规则

            cvt.stockupRuleId = string.Empty;
            // The scanned SKU comes from the SKU_ID entry; a null dictionary or a missing key
            // leaves it empty.
            cvt.skuid = scandic != null && scandic.ContainsKey("SKU_ID") ? scandic["SKU_ID"] : string.Empty;
            sku_rule lot = null;

            // The SKU owner falls back to the order owner when the order has no SKU_OWNER_ID.
            cvt.skuOwnerId = string.IsNullOrEmpty(ordermodel.SKU_OWNER_ID) ? ordermodel.OWNER_ID : ordermodel.SKU_OWNER_ID;

            // A sku_rule for this SKU owner and SKU takes priority. If there is none, or its
            // STOCKUP_RULE_ID is empty, the owner's rule is used.
            if (!string.IsNullOrEmpty(cvt.skuid))
            {
                lot = crudRepositoryBase.Get<sku_rule>(q => q.OWNER_ID == cvt.skuOwnerId && q.SKU_ID == cvt.skuid);
                if (lot != null)
                {
                    cvt.stockupRuleId = lot.STOCKUP_RULE_ID;
                }
            }

            if (string.IsNullOrEmpty(cvt.stockupRuleId))
            {
                cvt.stockupRuleId = ownermodel.STOCKUP_RULE_ID;
            }

            var stockuprule = stockupruleCrud.Get(d => d.STOCKUP_RULE_ID == cvt.stockupRuleId);
            var ruledetail = stockupruledetailCrud.GetByQuery(q => q.STOCKUP_RULE_ID == cvt.stockupRuleId).ToList();

            // The chosen rule must exist and have at least one detail row, otherwise a business
            // error is thrown.
            if (ruledetail == null || ruledetail.Count == 0 || stockuprule == null)
            {
                throw new BusinessException("WebApiService_000122".R());
            }
            cvt.stockupfieldList = new List<string>();
            // Fields flagged IS_STOCKUP_TRACKING decide which scanned values also filter the
            // stockup rows. They also feed the error message when no row matches inventory.
            var lpnruledetail = ruledetail.Where(w => w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();       //扫描字段也加到是否需要配库

            cvt.stockupfieldList = lpnruledetail.Select(s => s.FIELD_ID).ToList();
            SearchParameters stockupsearch = new SearchParameters();




                #endregion
            // The stockup search is always limited to this order; the filters below are added to
            // the same SearchParameters.
            stockupsearch.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.EqualTo, cvt.shippingorderid));



            //常规出库时,都加上领电子标签和领标签的查询条件    
            UserLisenceMethod.UserLisenceSearch<SCM.WMS7.Model.Models.shipping_stockup_detail>("PK", stockupsearch, wh, areaList, null, null, SCM.WMS7.DTO.Enum.AreaAuthFilterLevel.高);
            CommonMethod.SearchAddAuthAreaOrLoc<SCM.WMS7.Model.Models.shipping_stockup_detail>(stockupsearch, wh, areaList, null);


            List<SCM.WMS7.Model.Models.shipping_stockup_detail> shippingstockupdetailDataList = new List<SCM.WMS7.Model.Models.shipping_stockup_detail>();
            if (!string.IsNullOrEmpty(fromloc))
            {
                // A given location narrows the stockup rows to that location only.
                stockupsearch.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.EqualTo, fromloc));
            }
            List<ShippingStockupDetailQueryDTO> resultList = new List<ShippingStockupDetailQueryDTO>();
            // A null scandic becomes empty so that Count and the key lookups below work.
            if (scandic == null)
            {
                scandic = new Dictionary<string, string>();
            }
            // The inventory matching branch runs when any scan value exists or isSearchInv is set;
            // otherwise the plain list in the else branch is used.
            if (scandic.Count > 0 | isSearchInv)
            {
                SearchParameters vinventorysearch = new SearchParameters();
                // Candidate inventory must have positive available quantity and belong to the
                // order's OWNER_ID, not the SKU owner.
                vinventorysearch.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
                vinventorysearch.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.EqualTo, Value = ordermodel.OWNER_ID });

                //Searchtrackingnolist
                List<string> searchTrackingNoFiledList = new List<string>();
                // TRACKING_NO_VERIFICATION is a comma-separated field list. For these fields the
                // scanned value, not the stored one, goes into the match keys.
                if (!string.IsNullOrEmpty(stockuprule.TRACKING_NO_VERIFICATION))
                {
                    searchTrackingNoFiledList = stockuprule.TRACKING_NO_VERIFICATION.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }

                foreach (var item in scandic)
                {
                    // Only scan keys flagged IS_STOCKUP_SCAN in the rule become conditions; other
                    // keys in scandic are ignored here.
                    if (ruledetail.Where(w => w.IS_STOCKUP_SCAN.Equals("Y")).FirstOrDefault(f => f.FIELD_ID == item.Key) != null)      //增加扫描字段不能作为查询的验证
                    {
                        // Keys containing _DATE become a one-day range, at or after the day's
                        // start and before the next day's start. A scanned value with any time of
                        // day then matches the whole calendar day.
                        if (item.Key.Contains("_DATE"))
                        {
                            //得到日期类型的起始日期
                            vinventorysearch.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = DynamicSearch.Model.QueryMethod.GreaterThanOrEqualTo, Value = Convert.ToDateTime(item.Value).ToString("yyyy/MM/dd") });
                            //得到日期类型的截止日期
                            vinventorysearch.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = DynamicSearch.Model.QueryMethod.LessThan, Value = Convert.ToDateTime(item.Value).AddDays(1).ToString("yyyy/MM/dd") });
                            if (cvt.stockupfieldList.Contains(item.Key))
                            {
                                //得到日期类型的起始日期
                                stockupsearch.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = DynamicSearch.Model.QueryMethod.GreaterThanOrEqualTo, Value = Convert.ToDateTime(item.Value).ToString("yyyy/MM/dd") });
                                //得到日期类型的截止日期
                                stockupsearch.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = DynamicSearch.Model.QueryMethod.LessThan, Value = Convert.ToDateTime(item.Value).AddDays(1).ToString("yyyy/MM/dd") });
                            }
                        }
                        else
                        {
                            // A non-date scan field always filters inventory by equality, and it
                            // filters stockup rows only when it is also a tracking field.
                            if (cvt.stockupfieldList.Contains(item.Key))
                            {
                                stockupsearch.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = DynamicSearch.Model.QueryMethod.EqualTo, Value = item.Value });
                            }
                            vinventorysearch.QueryModel.Items.Add(new ConditionItem { Field = item.Key, Method = DynamicSearch.Model.QueryMethod.EqualTo, Value = item.Value });
                        }
                    }
                }
                // No usable inventory returns an empty list, even if stockup rows exist.
                var inventorylist = unitOfWork.DataContext.vinventory.AsNoTracking().Where(vinventorysearch.QueryModel, "").ToList();
                if (inventorylist.Count == 0)
                {
                    return new List<ShippingStockupDetailQueryDTO>();
                }

                // Each key is the concatenated field values of an inventory row. The inner
                // dictionary keeps only the first row seen for that key, mapped to the summed
                // available quantity of all rows with the same key.
                Dictionary<string, Dictionary<vinventory, decimal>> lpnToLocDictionary = new Dictionary<string, Dictionary<vinventory, decimal>>();//LPN加所有命中过滤的库存字段连接，vinventory可库存，decimal为库存可用数量//

                // FIELD*, FM* and TEXT* properties are sorted by name, so inventory keys and
                // stockup keys are concatenated in the same order.
                var properties = typeof(vinventory).GetProperties().Where(aa => aa.Name.StartsWith("FIELD") || aa.Name.StartsWith("FM") || aa.Name.StartsWith("TEXT"))
                      .OrderBy(s => s.Name);
                foreach (var vm in inventorylist)
                {
                    string uniqueID = string.Empty;
                    //拼接id,通过拼接id查找配库的数据
                    foreach (var proitem in properties)
                    {
                        // Null properties are skipped with no separator. For example, FIELD1 "A",
                        // FIELD2 null and FIELD3 "B" give the key "AB".
                        if (proitem.GetValue(vm, null) != null)
                        {
                            string itemValue = "";

                            // For tracking-number fields the scanned value is used. If scandic
                            // lacks that key, the default pair gives a null value, which appends
                            // nothing.
                            if (searchTrackingNoFiledList != null && searchTrackingNoFiledList.Contains(proitem.Name))
                            {
                                itemValue = scandic.Where(w => w.Key == proitem.Name).FirstOrDefault().Value;
                            }
                            else
                            {
                                itemValue = proitem.GetValue(vm, null)?.ToString();
                            }

                            // Dates are cut to yyyy-MM-dd so that times within a day do not split
                            // keys.
                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                            {
                                uniqueID += Convert.ToDateTime(itemValue).ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                uniqueID += itemValue;
                            }
                        }
                    }

                    if (!lpnToLocDictionary.ContainsKey(uniqueID))
                    {
                        // The first row for a key is stored with its own quantity.
                        lpnToLocDictionary.Add(uniqueID, new Dictionary<vinventory, decimal>() { { vm, (decimal)vm.AVAILABLE_QTY } });
                    }
                    else
                    {
                        // Later rows with the same key add their quantity to that first entry. For
                        // example, rows of 3 and 4 with equal keys give 7.
                        lpnToLocDictionary[uniqueID][lpnToLocDictionary[uniqueID].FirstOrDefault().Key] += (decimal)vm.AVAILABLE_QTY;
                    }
                }

                // Stockup rows are read with all filters. Unless isSearchComplete is set, only
                // rows still to be picked are kept.
                shippingstockupdetailDataList = unitOfWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(stockupsearch.QueryModel, "").ToList();
                if (!isSearchComplete)      //赋值读取有效配库的数据
                {
                    shippingstockupdetailDataList = shippingstockupdetailDataList.Where(q => q.STOCKUP_QTY > q.PICKED_QTY).ToList();
                }

                var sorderStockupList = new List<ShippingStockupDetailQueryDTO>();
                foreach (var sorder in shippingstockupdetailDataList)
                {
                    // The key is built from the same prefixed properties of the stockup row, by
                    // the same rules as the inventory keys.
                    var stockupProperties = typeof(shipping_stockup_detail).GetProperties().Where(aa => aa.Name.StartsWith("FIELD") || aa.Name.StartsWith("FM") || aa.Name.StartsWith("TEXT")).OrderBy(s => s.Name);
                    string uniqueID = string.Empty;
                    foreach (var proitem in stockupProperties)
                    {
                        if (proitem.GetValue(sorder, null) != null)
                        {
                            string itemValue = "";
                            if (searchTrackingNoFiledList != null && searchTrackingNoFiledList.Contains(proitem.Name))
                            {
                                itemValue = scandic.Where(w => w.Key == proitem.Name).FirstOrDefault().Value;
                            }
                            else
                            {
                                itemValue = proitem.GetValue(sorder, null)?.ToString();
                            }

                            if (proitem.PropertyType == typeof(DateTime?) || proitem.PropertyType == typeof(DateTime))
                            {
                                uniqueID += Convert.ToDateTime(itemValue).ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                uniqueID += itemValue;
                            }
                        }

                    }
                    foreach (KeyValuePair<string, Dictionary<vinventory, decimal>> keyValuePair in lpnToLocDictionary)
                    {
                        // A stockup row matches when some inventory key contains its key as a
                        // substring. The first match in dictionary order supplies AVAILABLE_QTY,
                        // and an empty stockup key matches any entry.
                        if (keyValuePair.Key.Contains(uniqueID))
                        {
                            ShippingStockupDetailQueryDTO stockdetailDto = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.shipping_stockup_detail, ShippingStockupDetailQueryDTO>(sorder);
                            stockdetailDto.AVAILABLE_QTY = keyValuePair.Value.Values.First();
                            sorderStockupList.Add(stockdetailDto);
                            break;
                        }
                    }
                }


                // If stockup rows exist but none match inventory, an error lists the tracking
                // fields other than LOC, SKU_ID, LPN_ID, CASE_ID and the tracking-number fields.
                // If every tracking field is excluded this way, no error is raised and the empty
                // list is returned.
                if (shippingstockupdetailDataList.Count > 0 && sorderStockupList.Count < 1)
                {
                    string notValidatefieldStr = "";
                    var notItem = new List<string> { "LOC", "SKU_ID", "LPN_ID", "CASE_ID" };
                    foreach (var trackingItem in searchTrackingNoFiledList)
                    {
                        notItem.Add(trackingItem);
                    }
                    foreach (var item in cvt.stockupfieldList)
                    {
                        if (!notItem.Contains(item))
                        {
                            // Each field name is localized through R() before being joined.
                            notValidatefieldStr += item.R() + ",";
                        }
                    }

                    if (!string.IsNullOrEmpty(notValidatefieldStr))
                    {
                        throw new BusinessException(notValidatefieldStr + " WebApiService_000130!".R());
                    }
                }
                resultList = sorderStockupList;
            }
            else
            {
                // Without scan values or isSearchInv there is no inventory check and no
                // picked-quantity filter, so fully picked rows of the order are returned too.
                shippingstockupdetailDataList = unitOfWork.DataContext.shipping_stockup_detail.AsNoTracking().Where(stockupsearch.QueryModel, "").ToList();
                resultList = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(shippingstockupdetailDataList);
            }

            #region 获得LOC的PK_LOGICAL_LOC

            // Locations come from the fetched stockup rows, including rows that failed to match
            // inventory; they are used only to look up PK_LOGICAL_LOC.
            cvt.locs = shippingstockupdetailDataList.Select(s => s.LOC).Distinct().ToList();
            var loclist = locationCrud.GetByQuery(q => cvt.locs.Contains(q.LOC)).ToList();

            #endregion

            // Setting SYS-10088 for the order owner, when it has a value, supplies the sort
            // expression used at the end.
            var owner = CacheMethod.GetSetting("SYS-10088", ordermodel.OWNER_ID, work);
            #region 查询品名
            // SKUs are looked up by each row's effective owner, which is its SKU_OWNER_ID or else
            // its OWNER_ID, together with its SKU_ID.
            cvt.ownerids = resultList.Select(s => string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID).Distinct().ToList();
            cvt.skuids = resultList.Select(s => s.SKU_ID).Distinct().ToList();
            var skulist = skuCrud.GetByQuery(q => cvt.ownerids.Contains(q.OWNER_ID) && cvt.skuids.Contains(q.SKU_ID)).ToList();

            foreach (var item in resultList)
            {
                var ownerid = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
                var skumodel = skulist.FirstOrDefault(f => f.OWNER_ID == ownerid &&
                                                           f.SKU_ID == item.SKU_ID);
                if (skumodel != null)
                {
                    item.SKU_NAME = skumodel.SKU_NAME;
                }

                var locmodel = loclist.FirstOrDefault(f => f.LOC == item.LOC);
                if (locmodel != null)
                {
                    item.PK_LOGICAL_LOC = locmodel.PK_LOGICAL_LOC;
                }

                // The order line is matched on ORDER_LINE_ID; when no line matches, the three line
                // values stay null.
                item.ORIGINAL_QTY = orderdetailmodel.Where(n => n.LINE_ID == item.ORDER_LINE_ID).FirstOrDefault()?.ORIGINAL_QTY;
                item.ORDER_QTY = orderdetailmodel.Where(n => n.LINE_ID == item.ORDER_LINE_ID).FirstOrDefault()?.ORDER_QTY;
                item.EXTERNAL_LINE_ID = orderdetailmodel.Where(s => s.LINE_ID == item.ORDER_LINE_ID.GetValueOrDefault()).FirstOrDefault()?.EXTERNAL_LINE_ID;
            }

            #endregion

            #region 查询单位名称

            cvt.uomids = resultList.Select(s => s.UOM_ID).Distinct().ToList();
            // Unit of measure rows are loaded in one query for the distinct UOM_IDs of the
            // results.
            cvt.uomDatas = crudRepositoryBase.GetByQuery<uom>(q => cvt.uomids.Contains(q.UOM_ID), true, true);

            #endregion
            #region 查询客戶名称

            cvt.customerids = resultList.Select(s => s.CUSTOMER_ID).Distinct().ToList();
            // Customer rows are loaded in one query for the distinct CUSTOMER_IDs of the results.
            cvt.customerDatas = crudRepositoryBase.GetByQuery<customer>(q => cvt.customerids.Contains(q.CUSTOMER_ID), true, true);

            resultList.ForEach(b =>
            {
            }
            );

            //资信源表
            var detaildudlist = crudRepositoryBase.GetByQuery<SCM.WMS7.Model.Models.shipping_detail_udf>(x => x.SHIPPING_ORDER_ID == cvt.shippingorderid, true, false);
            // The order's shipping_detail_udf rows are handed to SetDetailUdf together with the
            // result list.
            SetDetailUdf(resultList, detaildudlist);
            #endregion

            if (owner != null && !string.IsNullOrEmpty(owner.VALUE))
            {
                // The setting value is applied as a dynamic OrderBy expression; without it, rows
                // sort by PK_LOGICAL_LOC and then LOC.
                resultList = resultList.OrderBy(owner.VALUE).ToList();
            }
            else
            {
                resultList = resultList.OrderBy(n => n.PK_LOGICAL_LOC).ThenBy(n => n.LOC).ToList();
            }
            return resultList;

        }
        #endregion
    }
}
