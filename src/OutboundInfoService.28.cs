/*
 * Keeps outbound order data current, checks SKU shelf life, and finds stock for manual allocation,
 * all within the outbound notice service. The shelf-life check reads a SKU's rule and re-checks
 * its flagged order lines against stock with available quantity. It then writes a new warning
 * status back per line and commits once at the end. GetManualAllocateData turns the filter DTO,
 * search parameters, shipping rules and rotation rule into raw SQL, then pages the result and
 * enriches each row with order, transport and location data. DetailManualAllocate chains that
 * query with the handler to build pick lines and pass them to ManualAllocate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
#pragma warning disable CA1416, CS1591, CA1416, CA1416, CA1416
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Dashboard;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Cartonization;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.IOutbound;
using SCM.WMS7.Service.Implement;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.Log;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ReserveNumber.MySql;
using Quantum.FrameWorkCore.Exceptions;
using Autofac;
using Quantum.Framework.DtoMapper;
using Quantum.FrameWorkCore.Extensions.Linq;
using SCM.WMS7.DTO.Sys;
using SCM.WMS7.Service.Statistician;
using SCM.WMS7.DTO.Sys.Defined;
using SCM.WMS7.Service.Outbound.Statistics;
using SCM.WMS7.DTO.Inventory;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using System.Data;
using SCM.WMS7.DTO.MapperProfile;
using SCM.WMS7.Service.Outbound.OrderSplit;
using static SCM.WMS7.Service.Common.CommonMethod;
using Quantum.FrameWorkCore.UnitOfWork;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库通知单 服务实现
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 出库单更新后填充必要字段
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        public void ShippingOrderAutoFillModelData(List<string> shippingOrderIds)
        {
            // The orders are loaded in one query by the given ID list, and AutoFillModelData then
            // runs on each loaded order in turn.
            var shippingOrderList = _repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, shippingOrderIds);
            shippingOrderList.ForEach(order => AutoFillModelData(order));
        }

        /// <summary>
        /// SKU保质期分配检查
        /// </summary>
        public void AllocateInvCheck(string ownerid, string skuid)
        {
            // Reads go through repo, while the warning-status writes go through work, which is
            // committed only once after every line has been processed.
            var repo = UnityTool.GetUnityContainer().Resolve<CrudRepositoryBase>();
            var work = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            try
            {
                // Nothing is checked unless the rule exists and IS_SHELF_LIFE is exactly "Y"; in
                // that case Commit still runs but nothing has been queued.
                var skurule = repo.GetByID<sku_rule>(ownerid, skuid);
                if (skurule != null && !string.IsNullOrEmpty(skurule.IS_SHELF_LIFE) && skurule.IS_SHELF_LIFE.Equals("Y"))
                {
                    var now = DateTime.Now;
                    var threndDays = skurule.SHELF_LIFE_OT_DAYS;
                    // Only lines currently flagged with WARNING_STATUS 30 are re-examined, so this
                    // pass can clear a flag to 20 or leave it at 30, but never raise a line that
                    // starts at another status.
                    var listdetail = repo.GetByQuery<v_shipping_detail_list>(d => d.SKU_OWNER_ID == ownerid && d.SKU_ID == skuid && d.WARNING_STATUS == 30, true, true);
                    var mapperfield = new List<string>{ "WH_ID", "SHIPPING_ORDER_ID", "LINE_ID", "SKU_NAME", "PACK_ID", "UOM_ID", "UOM_NAME", "ORDER_STATUS_SC", "GROSS_WGT", "NET_WGT", "VOLUME", "CREATED_BY", "CREATED_DATE", "UPDATED_DATE", "UPDATED_BY" };
                    if (listdetail.Count > 0)
                    {
                        foreach (var item in listdetail)
                        {
                            var search = new SearchParameters();
                            search.PageInfo.PageSize = 9999;
                            // The order and line keys are saved before ClearProperties, because
                            // mapperfield also clears SHIPPING_ORDER_ID and LINE_ID, and these
                            // keys are still needed for the BatchUpdate condition.
                            var orderId = item.SHIPPING_ORDER_ID;
                            var lineId = item.LINE_ID;
                            item.ClearProperties(mapperfield.ToArray());
                            // Builds vinventory conditions from the detail fields left after
                            // clearing, so the match is made on the line's remaining attributes
                            // rather than on order identity.
                            CommonMethod.GetSqlWhereByModel<v_shipping_detail_list, vinventory>(search, item, "", false, false, false, true, null);
                            search.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.GreaterThan, 0));
                            var invlist = repo.GetByPage<vinventory>(search, "");
                            // If no stock with available quantity matches, the loop is skipped and
                            // the line keeps status 30 when it is written back.
                            if (invlist != null && invlist.ToList().Count > 0)
                            {
                                foreach (var inv in invlist)
                                {
                                    if (inv.EXPIRE_DATE != null && inv.EXPIRE_DATE.HasValue)
                                    {
                                        // Convert.ToInt32 rounds TotalDays to the nearest whole
                                        // day. For example, 14.6 days left becomes 15, which is
                                        // not below a threshold of 15, so the row counts as 20. At
                                        // 10.4 days it becomes 10 and sets 30.
                                        var exdays = Convert.ToInt32((inv.EXPIRE_DATE.Value.Subtract(now)).TotalDays);
                                        if (exdays < threndDays)
                                        {
                                            item.WARNING_STATUS = 30;
                                            // The first stock row under the threshold decides 30
                                            // and stops the scan. Otherwise the last row that has
                                            // a date leaves the status at 20.
                                            break;
                                        }
                                        else
                                        {
                                            item.WARNING_STATUS = 20;
                                        }
                                    }
                                    else if (inv.PRODUCE_DATE != null && inv.PRODUCE_DATE.HasValue)
                                    {
                                        // Without an expiry date, the expiry is derived as the
                                        // produce date plus SHELF_LIFE_DAYS, with null treated as
                                        // 0 days. For example, produced 100 days ago with a
                                        // 180-day shelf life leaves 80 days.
                                        var exdays = Convert.ToInt32((inv.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skurule.SHELF_LIFE_DAYS == null ? 0.0m : skurule.SHELF_LIFE_DAYS)).Subtract(now)).TotalDays);
                                        if (exdays < threndDays)
                                        {
                                            item.WARNING_STATUS = 30;
                                            break;
                                        }
                                        else
                                        {
                                            item.WARNING_STATUS = 20;
                                        }
                                    }
                                }
                            }

                            // Writes the recomputed status to the single shipping_order_detail row
                            // matching the saved order and line keys, stamping the current user
                            // and time.
                            work.BatchUpdate<shipping_order_detail>(
                                condition: new QueryModel
                                {
                                    Items = new List<ConditionItem>
                                    {
                                        new ConditionItem
                                        {
                                            Field = "SHIPPING_ORDER_ID",
                                            Method = QueryMethod.Equal,
                                            Value=orderId
                                        },
                                        new ConditionItem
                                        {
                                            Field = "LINE_ID",
                                            Method = QueryMethod.Equal,
                                            Value=lineId
                                        }
                                    }
                                },
                                updateFactory: n => new shipping_order_detail
                                {
                                    WARNING_STATUS = item.WARNING_STATUS,
                                    UPDATED_DATE = DateTime.Now,
                                    UPDATED_BY = UserContext.GetLoginUser().UserID
                                }

                            );
                        }
                    }
                }
                work.Commit();
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so the Commit above is skipped and the caller sees
                // the failure.
                throw ex;
            }
        }

        /// <summary>
        /// 分配-获得手工分配数据
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lined"></param>
        /// <param name="ShippingPickDTO">单据界面上库存状态，特殊库存类型，收货日期范围的查询条件（如果不选用空）</param>
        /// <param name="isUesdLotPack">SKU必须使用的包装-是否取该界面批次的包装</param>
        public List<ShippingWhDetailQueryDTO> GetManualAllocateData(string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, bool isPaging = true, bool isUesdLotPack = false)
        {
            // Any exception inside the try is only written to a text log, so callers get an empty
            // or partly filled list instead of an error.
            var sql = string.Empty;
            var shippingorderDetailList = new List<ShippingWhDetailQueryDTO>();
            try
            {
                var unityContainer = UnityTool.GetUnityContainer();
                var _shippingOrderDetailRepo = unityContainer.Resolve<CrudRepository<shipping_order_detail>>();
                var _shippingTransportRepo = unityContainer.Resolve<CrudRepository<shipping_transport>>();
                var _shippingPickDetailRepo = unityContainer.Resolve<CrudRepository<shipping_pick_detail>>();
                var _shippingDetailLotRepo = unityContainer.Resolve<CrudRepository<shipping_detail_lot>>();
                var _next = unityContainer.Resolve<NextNumGenService>();
                var _outboundCommonMethod = unityContainer.Resolve<OutboundCommonMethod>();
                var _function = unityContainer.Resolve<OutboundFunction>();
                var _unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
                var _repo = unityContainer.Resolve<CrudRepositoryBase>();
                var shippingTransport = _shippingTransportRepo.GetByID(shippingorderid);
                // lined must parse as a decimal; DetailManualAllocate passes lineid.ToString()
                // here, which is parsed back.
                var lineid = decimal.Parse(lined);
                var shippingorderDetail = _shippingOrderDetailRepo.GetByID(shippingorderid, lineid);
                var detailLot = _shippingDetailLotRepo.GetByID(shippingorderid, lineid);

                string skuProperty = !string.IsNullOrEmpty(ShippingPickDTO.SKU_PROPERTY) ? ShippingPickDTO.SKU_PROPERTY : "";

                string sqlWhere = "";
                string join = string.Empty;
                if (ShippingPickDTO != null)
                {
                    // Column conditions are built from the DTO against the inventory table and the
                    // lot attribute table, each prefixed with its table alias in the generated
                    // SQL.
                    sqlWhere += CommonMethod.GetDtoToSearchSqlWhere<ShippingPickDetailEditDTO, inv_lot_loc_lpn_case>(ShippingPickDTO, "INV_LOT_LOC_LPN_CASE");
                    sqlWhere += CommonMethod.GetDtoToSearchSqlWhere<ShippingPickDetailEditDTO, lot_attribute>(ShippingPickDTO, "LOT_ATTRIBUTE");
                    if (!string.IsNullOrEmpty(ShippingPickDTO.RECEIPT_STATUS))
                    {
                        // Each comma-separated status is trimmed, stripped of surrounding single
                        // quotes and re-quoted. For example, "10, '20'" becomes '10','20' inside
                        // the IN list.
                        var receiptStatus = string.Join(",", ShippingPickDTO.RECEIPT_STATUS.Split(',').Select(s => ToSqlLiteral(s.Trim().Trim('\''))));
                        sqlWhere += $" AND RECEIPT.RECEIPT_STATUS_SC IN ({receiptStatus}) ";
                    }
                }
                // Only LOC conditions with a non-blank value are taken from the page filters; they
                // are re-keyed to INV_LOT_LOC_LPN_CASE.LOC with their original method so they
                // apply inside the SQL.
                if (seachParameters != null&&
                    seachParameters.QueryModel.Items.Any(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())))
                {
                    SearchParameters tempSearch = new SearchParameters();
                    seachParameters.QueryModel.Items.Where(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())).ForEach(f =>
                    {
                        tempSearch.QueryModel.Items.Add(new ConditionItem
                        {
                            Field = "INV_LOT_LOC_LPN_CASE.LOC",
                            Method = f.Method,
                            Value = f.Value
                        });
                    });
                    sqlWhere += $" AND {tempSearch.GetSqlWhere()}";
                }                


                // An empty value or "10" adds no pack filter. Codes 20 and 30 keep quantities that
                // are an exact multiple of the PD4 or PD3 pack quantity, and 40 and 50 keep those
                // with a remainder.
                if (!string.IsNullOrEmpty(ShippingPickDTO.WHOLE_SCATTERED_BAG) && ShippingPickDTO.WHOLE_SCATTERED_BAG != "10")
                {
                    var qtyField = "INV_LOT_LOC_LPN_CASE.INV_QTY";
                    // With this setting at "Y", the modulo uses available quantity instead of
                    // INV_QTY. For example, INV_QTY 48 with PACK_QTY 12 passes "20", but with 5
                    // allocated the available 43 leaves remainder 7 and passes "40" instead.
                    if (CacheMethod.GetSetting("SYS-mivirio-10001", null, null).VALUE=="Y")
                    {
                        qtyField = "(INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)";
                    }
                    switch (ShippingPickDTO.WHOLE_SCATTERED_BAG)
                    {
                        case "20":
                            sqlWhere += $" AND MOD({qtyField}, PD4.PACK_QTY)=0 ";
                            break;

                        case "30":
                            sqlWhere += $" AND MOD({qtyField}, PD3.PACK_QTY)=0  ";
                            break;

                        case "40":
                            sqlWhere += $" AND MOD({qtyField}, PD4.PACK_QTY)>0 ";
                            break;

                        case "50":
                            sqlWhere += $" AND MOD({qtyField}, PD3.PACK_QTY)>0 ";
                            break;

                        default: break;
                    }
                }

                // 库存过滤
                if (ShippingPickDTO.SHIPPING_VALIDATION_SET != "20")
                {
                    var ruleSql = _outboundCommonMethod.ShippingRuleCheck(shippingorderDetail, "Allocate", unityContainer);
                    if (!string.IsNullOrEmpty(ruleSql))
                    {
                        sqlWhere += ruleSql;
                    }
                }

                // The SKU owner takes precedence over the order owner when looking up the SKU's
                // rotation rule.
                var ownerid = string.IsNullOrEmpty(shippingorderDetail.SKU_OWNER_ID) ? shippingorderDetail.OWNER_ID : shippingorderDetail.SKU_OWNER_ID;
                var rotationRuleId = _unitOfWork.DataContext.sku_rule.AsNoTracking().Where(w => w.OWNER_ID == ownerid && shippingorderDetail.SKU_ID == w.SKU_ID).ToList().Select(s => new { SKU_ID = s.SKU_ID, ROTATION_RULE_ID = s.ROTATION_RULE_ID }).Distinct().ToList().FirstOrDefault(f => f.SKU_ID == shippingorderDetail.SKU_ID)?.ROTATION_RULE_ID;
                if (string.IsNullOrEmpty(rotationRuleId))
                {
                    // The fallback reads the owner's rotation rule using the detail's OWNER_ID,
                    // not the SKU owner chosen above.
                    var ownerinfos = _unitOfWork.DataContext.owners.AsNoTracking().Where(w => w.OWNER_ID == shippingorderDetail.OWNER_ID).ToList();
                    if (!ownerinfos.IsEmpty())
                    {
                        rotationRuleId = ownerinfos.FirstOrDefault()?.ROTATION_RULE_ID;
                    }
                }
                var rbLoc = "";
                if (!string.IsNullOrEmpty(rotationRuleId))
                {
                    var rotationRuleList = CacheMethod.GetRotationRuleDetailList(rotationRuleId, unityContainer);
                    rbLoc = SCM.WMS7.Service.Common.CommonMethod.RotationRuleList2Sql(rotationRuleList);
                }

                if (!string.IsNullOrEmpty(rbLoc))
                {
                    // The rotation rule becomes an ORDER BY clause appended after all WHERE text,
                    // so candidates come back in rotation order.
                    rbLoc = $" ORDER BY {rbLoc}";
                }

                var outboundSku = ShippingPickDTO.SKU_ID;
                if (string.IsNullOrEmpty(outboundSku))
                {
                    outboundSku = shippingorderDetail.SKU_ID;
                }
                // The SYS-10189 switch chooses which outbound SQL template is loaded by name.
                bool useWeight = CacheSysSetting.IsSettingSwitchOn(unityContainer, "SYS-10189");

                // A chosen SKU_PROPERTY adds an equality condition before the other filters, and
                // the @JOIN_TABLE@ placeholder is replaced with join, which stays empty here.
                sql = DBSql.GetOutBoundSql(useWeight ? "GETGRAYBOXALLOCATENEW" : "GETMANUALALLOCATE", _unitOfWork.DataContext.Database, shippingorderDetail.OWNER_ID, outboundSku,
                    (string.IsNullOrEmpty(skuProperty) ? $" {sqlWhere}" : $" AND LOT_ATTRIBUTE.SKU_PROPERTY ={ToSqlLiteral(skuProperty)} {sqlWhere}") + rbLoc).Replace("@JOIN_TABLE@", join);

                if(isUesdLotPack)
                {
                    // This rewrites every occurrence of SKU.PACK_ID in the SQL text, so the lot's
                    // own pack is used wherever the template referenced the SKU pack.
                    sql = sql.Replace("SKU.PACK_ID", "LOT_ATTRIBUTE.PACK_ID");
                }
                var dt = _unitOfWork.DataContext.GetDataDt(sql);
                var queryList = _outboundCommonMethod.DataTableToList<ShippingWhDetailQueryDTO>(dt);

                var totalcount = 0;
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("GetManualAllocateData:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(seachParameters.QueryModel, false));
                if (isPaging)
                {
                    // The QueryModel filters are applied in memory to the SQL result before
                    // paging. For example, page 2 with size 20 skips 20 rows. Without paging these
                    // filters are not applied at all.
                    queryList = Pagination<ShippingWhDetailQueryDTO>.PageList(queryList.AsQueryable().Where(seachParameters.QueryModel), (seachParameters.PageInfo.CurrentPage - 1) * seachParameters.PageInfo.PageSize, seachParameters.PageInfo.PageSize, seachParameters.PageInfo.SortField,
                   seachParameters.PageInfo.SortDirection, out totalcount, true).ToList();
                    seachParameters.PageInfo.TotalCount = totalcount;
                }

                // SEQ_NO numbers the returned rows 1, 2, 3 and so on in their current order, so
                // after paging it counts within the page.
                decimal seq_no = 1;
                var locs = queryList.Select(d=>d.LOC).Distinct();
                // Locations are loaded once for all distinct LOC values, instead of being queried
                // again for each row.
                var locations = _repo.GetByQuery<location>(q=>locs.Contains(q.LOC), true, false);
                foreach (var item in queryList)
                {
                    item.GUID = Guid.NewGuid().ToString("N");
                    item.ORDER_STATUS_SC = OrderStatus.New;
                    item.WH_ID = shippingorderDetail.WH_ID;
                    item.SHIPPING_ORDER_ID = shippingorderDetail.SHIPPING_ORDER_ID;
                    item.ALLOCATED_QTY = 0;
                    item.ORDER_LINE_ID = shippingorderDetail.LINE_ID;
                    if (string.IsNullOrEmpty(item.SKU_NAME))
                        item.SKU_NAME = shippingorderDetail.SKU_NAME;
                    item.PACK_ID = shippingorderDetail.PACK_ID;
                    item.PACK_QTY = shippingorderDetail.PACK_QTY;
                    item.UOM_ID = shippingorderDetail.UOM_ID;
                    item.EA_UOM_ID = shippingorderDetail.EA_UOM_ID;
                    item.SEQ_NO = seq_no;
                    // A missing transport record leaves DOOR, STOP and ROUTE as empty strings.
                    item.DOOR = shippingTransport != null ? shippingTransport.DOOR : "";
                    item.STOP = shippingTransport != null ? shippingTransport.STOP : "";
                    item.ROUTE = shippingTransport != null ? shippingTransport.ROUTE : "";
                    // The target case and LPN default to the source ones, so a pick with no change
                    // keeps the stock in its current container.
                    item.TO_CASE_ID = item.CASE_ID;
                    var loc = locations.FirstOrDefault(f => f.LOC == item.LOC);
                    if(loc != null)
                    {
                        item.ROW = loc.ROW;
                        item.COLUMN = loc.COLUMN;
                        // LOC_LEVEL is copied only when the location row has a level set.
                        if (loc.LOC_LEVEL.HasValue)
                            item.LOC_LEVEL = loc.LOC_LEVEL.Value;
                    }
                    item.TO_LPN_ID = item.LPN_ID;
                    seq_no += 1;
                    // Lot option values are converted per row using the row's own owner and SKU.
                    CommonMethod.ConvertDtoLotOptions<ShippingWhDetailQueryDTO>(item.OWNER_ID, item.SKU_ID, item, unityContainer, true, null);
                    shippingorderDetailList.Add(item);
                }
            }
            catch (Exception e)
            {
                // The serialized exception is logged, and the list built so far is still returned
                // below.
                CommonMethod.InsertTxt("手工分配查询异常" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e, false), "");
            }
            return shippingorderDetailList;
        }

        /// <summary>
        /// 转义为SQL字符串常量
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            // Backslashes are doubled and single quotes are doubled before wrapping. For example,
            // O'K becomes 'O''K'. A null value throws at Replace.
            return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        /// <summary>
        /// 是否虚拟库位
        /// </summary>
        private bool IsVirtualLoc(CacheLocationData cacheLocs, ShippingWhDetailQueryDTO item)
        {
            // A zone not found in the cache, or one whose VIRTUAL_LOC is blank, counts as not
            // virtual.
            var zone = cacheLocs.GetZoneByZone(item.ZONE_ID);
            return !string.IsNullOrWhiteSpace(zone?.VIRTUAL_LOC);
        }

        /// <summary>
        /// 单个订单明细手工分配入口方法(传统分配)
        /// </summary>
        public string DetailManualAllocate(string shippingorderid, decimal lineid, decimal allocateQty, IWmsWorkContext unity)
        {
            try
            {
                // The handler builds the filter DTO for the line and later turns candidate stock
                // into pick lines for allocateQty.
                var manaulAllocateHandler = new ManualAllocateHandler(unity);
                var shippingPickdto = manaulAllocateHandler.GetPickDetailEditDTO(shippingorderid, lineid);
                var seachParameters = new SearchParameters();
                // A page size of 9999 with paging on limits the candidate rows considered to a
                // single page of that size.
                seachParameters.PageInfo.PageSize = 9999;
                var shippingorderDetailList = GetManualAllocateData(shippingorderid, lineid.ToString(), shippingPickdto, seachParameters, true);

                //构装上架单DTO
                var shippingpicklist = manaulAllocateHandler.GetShippingPickDetails(shippingorderDetailList, lineid, allocateQty);

                return ManualAllocate(shippingpicklist, false, null, unity);
            }
            catch (Exception ex)
            {
                // Errors are returned as the message string rather than thrown. Because
                // GetManualAllocateData swallows its own errors, a query failure reaches here only
                // as an empty candidate list.
                return ex.Message;
            }
        }

        private bool _isConvertValue;

        /// <summary>
        /// Stores the flag on this service instance, where it stays until the next call replaces
        /// it.
        /// </summary>
        public void SetIsConvertValue(bool isConvertValue)
        {
            this._isConvertValue = isConvertValue;
        }
    }
}
