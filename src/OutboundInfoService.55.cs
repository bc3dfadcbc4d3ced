/*
 * Builds the list of stock a user can manually allocate to one shipping order line. It picks a
 * stockup rule from the SKU rule or the owner, and turns the request DTO, location filters and
 * shipping rules into a SQL condition fragment. It then runs a manual or gray-box allocation
 * query. The returned rows are grouped by their date attributes and reduced by quantities taken
 * from existing stockup details. They are then filtered and paged through the caller's
 * SearchParameters and filled with order line, transport and location data. SearchParameters is
 * shared state: its sort field, query items and total count are rewritten in place.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
using SCM.Contract.WebWork;
using Quantum.BasicService.Code;
using Quantum.BasicService.Message;
using SCM.WMS7.Service.Common;
using SCM.Contract.Common;
using Quantum.BasicService.Transaction;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.RelationQuery;
using Quantum.BasicService.Common;
using Quantum.FrameworkCore.Extensions;
using Quantum.BasicService.Security;
using System.Text.RegularExpressions;
using SCM.WMS7.Service.Outbound;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.DomainAttr;
using Quantum.Framework;
using Quantum.Framework.Adapter.Message;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;

using AutoMapper;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Infrastructure.Cache;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Cache.Push;
using SCM.WMS7.Service.Common.Cache.Base;
using SCM.Contract.Message.DTO;

#endregion using
namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 根据手工分配条件获取可分配库存

        /// <summary>
        /// 根据手工分配条件获取可分配库存
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lined"></param>
        /// <param name="ShippingStockDTO"></param>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ShippingWhDetailQueryDTO> GetManualStockUpData(string shippingorderid, string lined, ShippingStockupDetailQueryEditDTO ShippingStockDTO, SearchParameters seachParameters)
        {
            #region 初始化参数

            // Every repository, helper and the WaveStockupService below are resolved from this one
            // context.
            IWmsWorkContext ctx = UnityTool.GetUnityContainer();
            //数据层对象
            CrudRepository<owner> ownerService = ctx.Resolve<CrudRepository<owner>>();
            CrudRepository<shipping_order_detail> detailService = ctx.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_transport> transportService = ctx.Resolve<CrudRepository<shipping_transport>>();
            CrudRepository<shipping_stockup_detail> stockupDetailService = ctx.Resolve<CrudRepository<shipping_stockup_detail>>();
            CrudRepository<shipping_detail_lot> lotService = ctx.Resolve<CrudRepository<shipping_detail_lot>>();
            CrudRepository<sku_replenishment> skuRepService = ctx.Resolve<CrudRepository<sku_replenishment>>();
            CrudRepositoryBase basictRepository = ctx.Resolve<CrudRepositoryBase>();
            NextNumGenService NextNumService = ctx.Resolve<NextNumGenService>();

            OutboundCommonMethod commomOut = ctx.Resolve<OutboundCommonMethod>();
            OutboundFunction function = ctx.Resolve<OutboundFunction>();
            UnitOfWork<scmwmsContext> transaction = ctx.Resolve<UnitOfWork<scmwmsContext>>();

            //业务层对象
            WaveStockupService service = new WaveStockupService(ctx);

            #endregion 初始化参数

            //初始化集合
            List<ShippingWhDetailQueryDTO> result = new List<ShippingWhDetailQueryDTO>();

            shipping_transport st = transportService.GetByID(shippingorderid);
            // lined must parse as a decimal line id, or decimal.Parse throws; the same value keys
            // the order detail and lot lookups.
            decimal lineidDec = decimal.Parse(lined);
            shipping_order_detail model = detailService.GetByID(shippingorderid, lineidDec);
            shipping_detail_lot shpl = lotService.GetByID(shippingorderid, lineidDec);
            stockupDetailService.GetByQuery(x => x.SHIPPING_ORDER_ID == shippingorderid && x.ORDER_LINE_ID == lineidDec);
            string SKU_PROPERTY = !string.IsNullOrEmpty(ShippingStockDTO.SKU_PROPERTY) ? ShippingStockDTO.SKU_PROPERTY : "";

            //获取仓库信息
            WHConfigQueryDTO whDTO = ctx.Resolve<WHConfigQueryDTO>();

            string sql = "";
            string skuId;
            string @STOCKUP_RULE_ID = string.Empty;
            //货主信息
            owner own = ownerService.GetByID(ShippingStockDTO.OWNER_ID);

            // The SKU comes from the order line when one exists, otherwise from the request.
            skuId = model?.SKU_ID ?? ShippingStockDTO.SKU_ID;
            sku_rule skuRuleExist = basictRepository.Get<sku_rule>(q => q.OWNER_ID == ShippingStockDTO.OWNER_ID && q.SKU_ID == skuId);
            // The SKU-level rule wins over the owner's rule. If neither sets one, the rule id
            // stays empty. Unless the cache returns a rule for that id, both field lists stay
            // empty and the first check below throws.
            if (skuRuleExist != null && !string.IsNullOrEmpty(skuRuleExist.STOCKUP_RULE_ID))
            {
                STOCKUP_RULE_ID = skuRuleExist.STOCKUP_RULE_ID;
            }
            else if (own != null && !string.IsNullOrEmpty(own.STOCKUP_RULE_ID))
            {
                STOCKUP_RULE_ID = own.STOCKUP_RULE_ID;
            }

            //获取货主备货规则中的需码数的字段
            List<string> stockupfieldList = new List<string>();
            List<string> tracingfieldList = new List<string>();
            if (CacheMethod.GetStockupRule(STOCKUP_RULE_ID, ctx) != null)
            {

                //获取备货规则配置的备货规则参数
                List<stockup_rule_detail> stockup_rule_detailList = CacheMethod.GetStockupRuleDetailList(STOCKUP_RULE_ID, ctx);
                // stockupfieldList holds the fields flagged IS_STOCKUP_SHOW = Y; at the end it
                // decides, for example, whether VENDOR_NAME is kept.
                List<stockup_rule_detail> stockupList = stockup_rule_detailList.Where(w => w.IS_STOCKUP_SHOW != null && w.IS_STOCKUP_SHOW.Equals("Y")).ToList();

                stockupfieldList = stockupList.Select(s => s.FIELD_ID).ToList();
                // tracingfieldList holds the fields flagged IS_STOCKUP_TRACKING = Y and is passed
                // below to limit which DTO fields become SQL conditions.
                tracingfieldList = stockup_rule_detailList.Where(w => w.IS_STOCKUP_TRACKING != null && w.IS_STOCKUP_TRACKING.Equals("Y")).Select(c => c.FIELD_ID).ToList();
            }

            // Both lists must be non-empty; a rule without shown fields or without tracking fields
            // stops the query with a BusinessException.
            if (stockupfieldList.Count < 1)
            {
                throw new BusinessException(C.R("OutboundInfoService_000123")); //此货主未定义备货规则或者备货规则未设置需码数字段;
            }

            //手工备货跟踪字段
            if (tracingfieldList.Count < 1)
            {
                throw new BusinessException("必须设置备货规则手工备货跟踪字段"); //必须设置备货规则手工备货跟踪字段;
            }

            if (ShippingStockDTO != null)
            {
                // Two condition fragments come from the same DTO. One targets INV_LOT_LOC_LPN_CASE
                // with a fixed MYSQL dialect, and one targets LOT_ATTRIBUTE in the warehouse's
                // configured database type. Both are appended to sql as returned.
                string invLotLocLpnCaseWhere = CommonMethod.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, inv_lot_loc_lpn_case>(ShippingStockDTO, "INV_LOT_LOC_LPN_CASE", false, "MYSQL", null, tracingfieldList.ToArray());
                string lotAttributeWhere = CommonMethod.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, LotAttributeDTO>(ShippingStockDTO, "LOT_ATTRIBUTE", true, whDTO.WH_DATABASE_TYPE.ToUpper(), null, tracingfieldList.ToArray());
                sql += $"{invLotLocLpnCaseWhere}{lotAttributeWhere}";
            }

            if (seachParameters != null)
            {
                // Only LOC conditions with a non-blank value go into SQL, renamed to
                // INV_LOT_LOC_LPN_CASE.LOC and joined with AND; the whole query model is applied
                // again in memory after grouping.
                if (seachParameters.QueryModel.Items.Any(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())))
                {
                    SearchParameters tempSearch = new SearchParameters();
                    seachParameters.QueryModel.Items.Where(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())).ForEach(f =>
                    {
                        tempSearch.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = "INV_LOT_LOC_LPN_CASE.LOC",
                            Method = f.Method,
                            Value = f.Value
                        });
                    });
                    sql += string.Format(" AND {0}", tempSearch.GetSqlWhere());
                }
            }

            //把按规则获取库存的SQL带出
            string shippingRuleWhere = commomOut.ShippingRuleCheck(model, "Stockup", ctx, null, null, null, null, null, null, null, null, null);
            if (!string.IsNullOrEmpty(shippingRuleWhere))
            {
                sql = sql + shippingRuleWhere;
            }

            //是否按周转平均分配款式库位
            var transLocUsageIsAvgSetting = CacheMethod.GetSetting("SYS-10024", null, ctx);
            // transLocUsageIsAvg is false only when setting SYS-10024 is Y and LOC_USAGE_SC is
            // exactly PieceLoc, case-sensitive. For example, setting Y with PIECELOC still gives
            // true, and any setting other than Y gives true.
            bool transLocUsageIsAvg = !(transLocUsageIsAvgSetting != null && "Y".Equals(transLocUsageIsAvgSetting.VALUE))
                        || !"PieceLoc".Equals(ShippingStockDTO.LOC_USAGE_SC);

            if (!string.IsNullOrWhiteSpace(seachParameters.PageInfo.SortField))
            {
                // CAN_STOCKUP_QTY is replaced first, because the other order would turn it into
                // CAN_AVAILABLE_QTY; both end up as AVAILABLE_QTY, which paging later sorts on.
                seachParameters.PageInfo.SortField = seachParameters.PageInfo.SortField.Replace("CAN_STOCKUP_QTY", "AVAILABLE_QTY").Replace("STOCKUP_QTY", "AVAILABLE_QTY");
            }
            // whereSql begins with the SKU_PROPERTY condition when one is given, with backslashes
            // and single quotes doubled inside the literal. The accumulated conditions follow.
            // ORDER BY is added only when the sort field holds nothing but letters, digits,
            // underscores, dots, commas and whitespace; any other sort text drops it.
            string whereSql = string.Concat(string.IsNullOrEmpty(SKU_PROPERTY) ? string.Concat(" ", sql) : string.Concat(" AND LOT_ATTRIBUTE.SKU_PROPERTY ='", SKU_PROPERTY.Replace("\\", "\\\\").Replace("'", "''"), "' ", sql)
                        , string.IsNullOrEmpty(seachParameters.PageInfo.SortField) || !Regex.IsMatch(seachParameters.PageInfo.SortField, @"^[A-Za-z0-9_.,\s]+$") ? "" : string.Concat(" ORDER BY ", seachParameters.PageInfo.SortField));
            bool isGrayBoxSwitch = CacheSysSetting.IsSettingSwitchOn(ctx, "SYS-10189", null, false);
            // Both queries use the order line's owner and the request SKU, falling back to the
            // line's SKU. When switch SYS-10189 is on, the gray-box query replaces the manual one
            // and is not given transLocUsageIsAvg.
            string skusql = DBSql.GetManualAllocate(model.OWNER_ID, !string.IsNullOrEmpty(ShippingStockDTO.SKU_ID) ? ShippingStockDTO.SKU_ID : model.SKU_ID, transLocUsageIsAvg, whereSql);
            if (isGrayBoxSwitch)
            {
                skusql = DBSql.GetGrayBoxAllocate(model.OWNER_ID, !string.IsNullOrEmpty(ShippingStockDTO.SKU_ID) ? ShippingStockDTO.SKU_ID : model.SKU_ID, whereSql);
            }

            // Each returned row is one stock record; its AVAILABLE_QTY is what the grouping below
            // sums.
            List<ShippingWhDetailQueryDTO> data = basictRepository.SqlQuery<ShippingWhDetailQueryDTO>(skusql);

            #region 针对款式款号库位为空的，显示入库加工暂存区
            /*手动分配库存默认选择款式款号库位，无可用库存时库位默认为入库加工暂存区*/
            if (ShippingStockDTO != null && ShippingStockDTO.LOC_USAGE_SC != null && ShippingStockDTO.LOC_USAGE_SC.ToUpper() == "PIECELOC")
            {
                // Replenishment targets for the line's owner and SKU with the requested location
                // usage define the allowed locations; stock elsewhere is dropped.
                List<sku_replenishment> skuRepList = skuRepService.GetByQuery(x => x.OWNER_ID == model.OWNER_ID && x.SKU_ID == model.SKU_ID && x.TO_LOC_USAGE == ShippingStockDTO.LOC_USAGE_SC);
                List<string> sku_replenishment_loc = skuRepList.Select(x => x.LOC).ToList();

                data = data.Where(x => sku_replenishment_loc.Contains(x.LOC)).ToList();

                // When nothing remains and transLocUsageIsAvg is false, one row per replenishment
                // location is added, carrying only LOC. These rows survive the zero-quantity
                // filter, because that filter runs only when transLocUsageIsAvg is true.
                if (!data.Any())
                {
                    //是否按周转平均分配款式库位
                    if (!transLocUsageIsAvg)
                    {
                        //无可用库存时库位默认为入库加工暂存区
                        List<ShippingWhDetailQueryDTO> ComerList = sku_replenishment_loc.Select(q =>
                        {
                            ShippingWhDetailQueryDTO returnModel = new ShippingWhDetailQueryDTO();
                            returnModel.LOC = q;
                            return returnModel;
                        }).ToList();
                        data.AddRange(ComerList);
                    }
                }
            }

            #endregion 针对款式款号库位为空的，显示入库加工暂存区
            // dic maps each group key to the string signature of the first row in that group; it
            // is how existing stockup details find their groups below.
            Dictionary<string, string> dic = new Dictionary<string, string>();

            //获取已备货数据
            Dictionary<string, ShippingWhDetailQueryDTO> stockupSumdata = new Dictionary<string, ShippingWhDetailQueryDTO>();
            // Existing stockup details for the request's owner and SKU, taken from the DTO without
            // the line SKU fallback; their quantities are deducted from the grouped availability.
            List<shipping_stockup_detail> stockupDetail = service.SerStockuoDetail(new List<string>() { ShippingStockDTO.OWNER_ID }, new List<string>() { ShippingStockDTO.SKU_ID });
            //获取备货结果字段并排序
            PropertyInfo[] shippingStockupDetailProperties = typeof(LotAttribute).GetProperties();
            // LotAttribute's date property names, in name order; result properties with these
            // names are blanked before paging.
            var stockupfieldListNull = shippingStockupDetailProperties
                        .Where(w => typeof(DateTime).IsAssignableFrom(w.PropertyType))
                        .OrderBy(s => s.Name).Select(q => q.Name).ToList();
            var stockupfieldListString = shippingStockupDetailProperties
                            .Where(w => w.PropertyType.Equals(typeof(string)))
                            .OrderBy(s => s.Name).Select(q => q.Name).ToList();
            if (ShippingStockDTO != null)
            {
                // After this call, the field names in seachParameters.QueryModel join
                // stockupfieldList with duplicates removed, so they also count as shown fields in
                // the VENDOR_ID check.
                CommonMethod.GetSqlWhereByModel<ShippingStockupDetailQueryEditDTO, ShippingWhDetailQueryDTO>(seachParameters, ShippingStockDTO, "", true, false, false, true, null, false);
                stockupfieldList.AddRange((from s in seachParameters.QueryModel.Items select s.Field).Distinct());
                stockupfieldList = stockupfieldList.Distinct().ToList();
            }
            PropertyInfo[] pis = typeof(ShippingWhDetailQueryDTO).GetProperties();
            // pipList, the date properties, builds the grouping key, and pipListNum, the string
            // properties, builds the signature. Both are ordered by name so that values from
            // different rows line up.
            var pipList = pis
                        .Where(w => typeof(DateTime).IsAssignableFrom(w.PropertyType))
                        .OrderBy(s => s.Name);
            List<PropertyInfo> pipListNum = pis
                        .Where(w => w.PropertyType.Equals(typeof(string)))
                        .OrderBy(s => s.Name).ToList();
            foreach (ShippingWhDetailQueryDTO datum in data)
            {
                string sumID = string.Empty;

                foreach (var pi in pipList)
                {
                    if (pi.GetValue(datum, null) != null)
                    {
                        // Dates are written as yyyy-MM-dd, so times are ignored. Values are joined
                        // with no separator, and null properties add nothing. Rows with matching
                        // date attributes share one key even when their location, lot or case
                        // differs.
                        sumID += pi.PropertyType == typeof(DateTime?) || pi.PropertyType == typeof(DateTime)
                                ? Convert.ToDateTime(pi.GetValue(datum, null)).ToString("yyyy-MM-dd")
                                : pi.GetValue(datum, null)?.ToString();
                    }
                }
                string sumDesc = string.Empty;
                foreach (var pi in pipListNum)
                {
                    if (pi.GetValue(datum, null) != null)
                    {
                        sumDesc += pi.PropertyType == typeof(DateTime?) || pi.PropertyType == typeof(DateTime)
                                ? Convert.ToDateTime(pi.GetValue(datum, null)).ToString("yyyy-MM-dd")
                                : pi.GetValue(datum, null)?.ToString();
                    }
                }
                // The first row with a key becomes the group's representative and keeps its own
                // string fields; later rows only add their AVAILABLE_QTY. For example, rows with 5
                // and 3 under one key leave a single row with 8.
                if (!stockupSumdata.ContainsKey(sumID))
                {
                    if (!dic.ContainsKey(sumID))
                    {
                        dic.Add(sumID, sumDesc);
                    }
                    stockupSumdata.Add(sumID, datum);
                }
                else
                {
                    stockupSumdata[sumID].AVAILABLE_QTY += datum.AVAILABLE_QTY;
                }
            }
            Dictionary<string, ShippingWhDetailQueryDTO> stockupSumdataTemp = stockupSumdata.Where(t => t.Value.AVAILABLE_QTY > 0).ToDictionary(v => v.Key, v => v.Value);
            var stockupDetailList = new List<ShippingWhDetailQueryDTO>();
            stockupSumdataTemp.Keys.ToList().ForEach(keys =>
            {
                stockupDetailList.Add(stockupSumdata[keys]);
            });

            // A detail's signature is built the same way from shipping_stockup_detail's string
            // properties in name order; it affects a group only when it equals that group's stored
            // signature exactly.
            List<PropertyInfo> stockupfieldListNum = typeof(shipping_stockup_detail).GetProperties()
                                           .Where(w => w.PropertyType.Equals(typeof(string)))
                                           .OrderBy(s => s.Name).ToList();
            foreach (shipping_stockup_detail detail in stockupDetail)
            {
                string sumID = string.Empty;
                foreach (var pi in stockupfieldListNum)
                {
                    if (pi.GetValue(detail, null) != null)
                    {
                        sumID += pi.PropertyType == typeof(DateTime?) || pi.PropertyType == typeof(DateTime)
                                    ? Convert.ToDateTime(pi.GetValue(detail, null)).ToString("yyyy-MM-dd")
                                    : pi.GetValue(detail, null)?.ToString();
                    }
                }
                // decQty is the value GetDecReduce returns for STOCKUP_QTY and PICKED_QTY; it is
                // spread over the matching groups.
                decimal decQty = CommonMethod.GetDecReduce(detail.STOCKUP_QTY, detail.PICKED_QTY);
                foreach (KeyValuePair<string, string> keyValuePair in dic)
                {
                    if (keyValuePair.Value == sumID)
                    {
                        foreach (var item in stockupSumdata)
                        {
                            if (item.Key == keyValuePair.Key)
                            {
                                // Matching groups are drained in the order dic yields them. With
                                // decQty 10 and groups of 6 and 9, the first falls to 0 leaving 4;
                                // the second falls to 5 and decQty reaches 0.
                                if (decQty >= stockupSumdata[keyValuePair.Key].AVAILABLE_QTY)
                                {
                                    decQty = decQty - stockupSumdata[keyValuePair.Key].AVAILABLE_QTY;
                                    stockupSumdata[keyValuePair.Key].AVAILABLE_QTY = 0;
                                }
                                else
                                {
                                    stockupSumdata[keyValuePair.Key].AVAILABLE_QTY -= decQty;
                                    decQty = 0;
                                }
                            }
                            // Both breaks stop scanning once the detail's quantity is used up; a
                            // detail whose decQty starts at zero changes no group.
                            if (decQty == 0)
                            {
                                break;
                            }
                        }
                    }
                    if (decQty == 0)
                    {
                        break;
                    }
                }
            }
            // The result is built from every group, including groups drained to zero.
            if (stockupSumdata.Count > 0)
            {
                // The caller's query model filters the grouped representative rows in memory,
                // after quantities were summed and deducted.
                data = stockupSumdata.Values.AsQueryable().Where(seachParameters.QueryModel).ToList();
                foreach (ShippingWhDetailQueryDTO item in data)
                {
                    foreach (var pi in pis)
                    {
                        // Date properties whose names also exist on LotAttribute are cleared: null
                        // for date types, an empty string otherwise. Grouped rows therefore return
                        // no lot dates, even though those dates formed their key.
                        if (stockupfieldListNull.Contains(pi.Name))
                        {
                            if (pi.PropertyType == typeof(DateTime?) || pi.PropertyType == typeof(DateTime))
                            {
                                pi.SetValue(item, null);
                            }
                            else
                            {
                                pi.SetValue(item, "");
                            }
                        }
                    }
                    // STOCKUP_QTY is set to the available quantity left after the deductions.
                    item.STOCKUP_QTY = item.AVAILABLE_QTY;
                }

                //是否按周转平均分配款式款号库位
                if (transLocUsageIsAvg)
                {
                    // Zero rows are removed only in this case; otherwise drained groups and
                    // LOC-only rows stay in the list.
                    data = data.Where(w => w.AVAILABLE_QTY > 0).ToList();
                }
            }
            else
            {
                data = new List<ShippingWhDetailQueryDTO>();
            }

            #region 反射设置分页相关属性

            int count = 0;
            //根据查询条件获得对应页数的数据
            data = Pagination<ShippingWhDetailQueryDTO>.PageList(data.AsQueryable(), (seachParameters.PageInfo.CurrentPage - 1) * seachParameters.PageInfo.PageSize, seachParameters.PageInfo.PageSize
                                                                 , seachParameters.PageInfo.SortField, seachParameters.PageInfo.SortDirection, out count).ToList();
            // TotalCount on the caller's object becomes the number of groups before paging.
            seachParameters.PageInfo.TotalCount = count;

            #endregion 反射设置分页相关属性

            // Locations are loaded in one query for the page's distinct LOC values.
            List<string> locs = data.Select(s => s.LOC).Distinct().ToList();
            //根据库位获取库位信息
            List<location> locationList = basictRepository.GetByQuery<location>(q => locs.Contains(q.LOC));
            //给备货结果赋值
            decimal? j = 1;
            foreach (ShippingWhDetailQueryDTO item in data)
            {
                // Each row gets a fresh GUID and status New. It is stamped with the order line's
                // ids, SKU name, and pack and unit fields, and ALLOCATED_QTY starts at 0.
                item.GUID = Guid.NewGuid().ToString("N");
                item.ORDER_STATUS_SC = OrderStatus.New;
                item.WH_ID = model.WH_ID;
                item.SHIPPING_ORDER_ID = model.SHIPPING_ORDER_ID;
                item.ALLOCATED_QTY = 0;
                item.ORDER_LINE_ID = model.LINE_ID;
                item.SKU_NAME = model.SKU_NAME;
                item.PACK_ID = model.PACK_ID;
                item.PACK_QTY = model.PACK_QTY;
                item.UOM_ID = model.UOM_ID;
                item.EA_UOM_ID = model.EA_UOM_ID;
                // Without a transport record for the order, DOOR, STOP and ROUTE become empty
                // strings.
                item.DOOR = st != null ? st.DOOR : "";
                item.STOP = st != null ? st.STOP : "";
                item.ROUTE = st != null ? st.ROUTE : "";
                // SEQ_NO numbers the rows 1, 2, 3 within the returned page, so it restarts on
                // every page.
                item.SEQ_NO = j;
                // The target case and LPN default to the row's own case and LPN.
                item.TO_CASE_ID = item.CASE_ID;
                item.TO_LPN_ID = item.LPN_ID;

                // A row whose LOC has no location record keeps whatever usage, row, column and
                // level it already had.
                location loc = locationList.FirstOrDefault(f => f.LOC == item.LOC);
                if (loc != null)
                {
                    item.LOC_USAGE_SC = loc.LOC_USAGE_SC;
                    item.ROW = loc.ROW;
                    item.COLUMN = loc.COLUMN;
                    item.LOC_LEVEL = loc.LOC_LEVEL.Value;
                }

                // VENDOR_NAME is kept only when VENDOR_ID is a shown rule field or a query-model
                // field added above.
                if (!stockupfieldList.Contains("VENDOR_ID"))
                {
                    item.VENDOR_NAME = null;
                }

                j++;
                result.Add(item);
            }
            return result;
        }

        #endregion 根据手工分配条件获取可分配库存

    }
}
