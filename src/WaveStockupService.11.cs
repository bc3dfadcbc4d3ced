/*
 * Places wave stockup detail lines onto stockup pallets under weight and volume limits, maps
 * shipping detail rows to new stockup detail rows, and builds the inventory query used for
 * allocation. StockupScatteredToLpn walks the detail lines in order and, for each line, loops
 * until the line is placed or can't be placed. It always fills the first pallet in the shared
 * stockupLpnList whose FULL flag is not "Y". Pallets that fill up are flagged and a successor from
 * setStockupLPNArrange is appended to the same list, so later lines see the updated list. Lines
 * that overflow a pallet are cut, and the remainder is inserted as a new detail row that goes
 * through the same loop. Getvinventory assembles WHERE and ORDER BY fragments from the wave
 * template, the owner and the rotation rule, then runs a named outbound SQL statement.
 */
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.LogBase;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Func;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LoggerEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Utilities;
using Quantum.Utilities.Extensions;
using SCM.Contract.WebApi;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 波次补货

        /// <summary>
        /// 散件捡货补货
        /// </summary>
        /// <param name="wavetemp"></param>
        /// <param name="stockupLpnList"></param>
        /// <param name="orderstock"></param>
        private void StockupScatteredToLpn(wave_template wavetemp, List<StockupLPNArrange> stockupLpnList, List<shipping_stockup_detail> orderstock)
        {                        
            //循环需要补货的货品
            var lpnFullLimit = 1000000;

            // Each pass handles one original detail line, including any remainder rows split from
            // it, and ends with its own update and commit.
            for (var index = 0; index < orderstock.Count; index++)
            {
                // `item` is reassigned to a split-off remainder row further down, while
                // `orderstock[index]` keeps pointing at the original line.
                var item = orderstock[index];//变量数据

                // Starting LINE_ID for remainder rows cut from this line; it is post-incremented
                // once per inserted split row.
                var stockLineId= getstockupDetailLineid(item.SHIPPING_ORDER_ID, CommonMethod.GetDecValue(item.ORDER_LINE_ID));

                // Repeats until the current row is fully placed or a branch breaks out because
                // nothing more fits; `continue` restarts it with a remainder row or a fresh
                // pallet.
                while (true)
                {
                    // Pack details are looked up by the SKU's PACK_ID, with "3" supplying
                    // dimensions and pack quantity for volume and "6" supplying pack quantity for
                    // weight.
                    var sku = CacheMethod.GetSku(item.SKU_OWNER_ID, item.SKU_ID, _unity);
                    //体积
                    var packDetailVol = CacheMethod.GetPackDetail(sku.PACK_ID, "3", _unity);
                    //重量
                    var packDetailWgt = CacheMethod.GetPackDetail(sku.PACK_ID, "6", _unity);

                    #region  体积换算
                    // Carton volume is length × width × height divided by lpnFullLimit
                    // (1,000,000).
                    var cs_vol = ((packDetailVol.LENGTH * packDetailVol.WIDTH) * packDetailVol.HEIGHT) / lpnFullLimit; //cs体积
                    // Ratio of the two pack quantities, used as the weight per unit. For example,
                    // a weight PACK_QTY of 2 and a volume PACK_QTY of 10 give 0.2, so 50 units
                    // load 10 weight.
                    var dec_count = packDetailWgt.PACK_QTY! / packDetailVol.PACK_QTY; //重量PACKQTY除以体积PACKQTY
                    // Per-unit volume. For example, cs_vol 0.06 and PACK_QTY 10 give 0.006 per
                    // unit.
                    var dec_vol = cs_vol / packDetailVol.PACK_QTY!;  // 体积CSVOL除以体积PACKQTY
                    // Despite its name, lpn_vol holds the weight this row would add, while
                    // lpn_vol2 holds the volume.
                    var lpn_vol = item.STOCKUP_QTY! * dec_count; // 装重量=库存补货量*(重量PACKQTY/体积PACKQTY)
                    var lpn_vol2 = item.STOCKUP_QTY! * dec_vol;// 装体积=库存补货量*(csvol/体积PACKQTY)
                    // Volume is rounded to 6 decimals so the equality checks against limits below
                    // can match exactly.
                    lpn_vol2  = decimal.Round(CommonMethod.GetDecValue(lpn_vol2), 6);
                    #endregion
                    // Always targets the earliest non-full pallet, so a new pallet is only used
                    // once all earlier ones are flagged full.
                    var stockupLpn = stockupLpnList.Where(s => s.FULL != "Y").FirstOrDefault();

                    // No open pallet remains, so a new one is created from the first pallet in the
                    // list and made current.
                    if (null == stockupLpn)
                    {
                        //说明没有能放的拆零区域板子
                        //新板:为下一块板使用，新上一块板
                        if (null == stockupLpn && stockupLpnList.Count > 0)
                        {
                            //取第一块板
                            stockupLpn = stockupLpnList[0];
                        }
                        var newlpn = setStockupLPNArrange(stockupLpn!);//上板or返回大塑料筐
                        stockupLpnList.Add(newlpn);
                        stockupLpn = newlpn;
                    }                 

                    //如果当前板已经达到限制，则置满，使用下一块板
                    if (stockupLpn.LPN_WG_LIMIT > 0 && stockupLpn.LPN_WGT == stockupLpn.LPN_WG_LIMIT
                        || stockupLpn.LPN_VOL_LIMIT > 0 && stockupLpn.LPN_VOL == stockupLpn.LPN_VOL_LIMIT)
                    {
                        stockupLpn.FULL = "Y";
                        var newlpn = setStockupLPNArrange(stockupLpn);
                        stockupLpnList.Add(newlpn);
                        stockupLpn = newlpn;
                    }

                    #region 0 当前板子没货，且按照数量可以全装下
                    // Case 0: the pallet is empty and the whole row fits both limits, so it is
                    // loaded in one go.
                    if (stockupLpn.LPN_WGT == 0 && lpn_vol <= stockupLpn.LPN_WG_LIMIT && stockupLpn.LPN_VOL == 0 && lpn_vol2 <= stockupLpn.LPN_VOL_LIMIT)
                    {
                        stockupLpn.LPN_VOL = CommonMethod.GetDecValue(lpn_vol2);//下单用方法
                        stockupLpn.LPN_WGT = CommonMethod.GetDecValue(lpn_vol);

                        //更新库存对ID
                        item.TO_LPN_ID = stockupLpn.TO_LPN_ID;
                        //如果补货量已经达到最大补货量或者补货体积已经达到最大补货体积，标志此块板子已满
                        if (stockupLpn.LPN_WG_LIMIT > 0 && lpn_vol == stockupLpn.LPN_WG_LIMIT
                            || stockupLpn.LPN_VOL_LIMIT > 0 && lpn_vol2 == stockupLpn.LPN_VOL_LIMIT)
                        {
                            // When the row exactly hits a limit, the pallet is closed and a
                            // successor appended; `stockupLpn` is not switched, because the next
                            // row finds the successor through the non-full lookup.
                            stockupLpn.FULL = "Y";
                            var newlpn = setStockupLPNArrange(stockupLpn);
                            stockupLpnList.Add(newlpn);
                        }

                        // The row is fully placed, so the loop moves on to the next detail line.
                        break;
                    }                   
                    #endregion

                    //1 总量没有超限
                    if ((stockupLpn.LPN_WGT + lpn_vol <= stockupLpn.LPN_WG_LIMIT) && (stockupLpn.LPN_VOL + lpn_vol2 <= stockupLpn.LPN_VOL_LIMIT))
                    {
                        stockupLpn.LPN_VOL = CommonMethod.GetDecPlus(stockupLpn.LPN_VOL, lpn_vol2);
                        stockupLpn.LPN_WGT = CommonMethod.GetDecPlus(stockupLpn.LPN_WGT, lpn_vol);
                        //更新库存对ID
                        item.TO_LPN_ID = stockupLpn.TO_LPN_ID;
                        //如果补货量已经达到最大补货量或者补货体积已经达到最大补货体积，标志此块板子已满
                        if ((stockupLpn.LPN_WG_LIMIT > 0 && stockupLpn.LPN_WGT == stockupLpn.LPN_WG_LIMIT)
                            || (stockupLpn.LPN_VOL_LIMIT > 0 && stockupLpn.LPN_VOL == stockupLpn.LPN_VOL_LIMIT))
                        {
                            stockupLpn.FULL = "Y";
                            var newlpn = setStockupLPNArrange(stockupLpn);
                            stockupLpnList.Add(newlpn);
                   
                        }
                      
                        // The row is placed in full, so processing leaves the retry loop.
                        break;
                    }


                    //2 按重量超
                    var volnoLimit = false;
                    // Volume would overflow while weight stays strictly under its limit, so the
                    // weight branch is skipped and the volume branch decides the cut.
                    if ((stockupLpn.LPN_VOL + lpn_vol2 > stockupLpn.LPN_VOL_LIMIT) && (stockupLpn.LPN_WGT + lpn_vol < stockupLpn.LPN_WG_LIMIT))
                    {
                        volnoLimit = true;
                    }
                    if (!volnoLimit)
                    {
                        //按重量超.......................
                        if (stockupLpn.LPN_WGT + lpn_vol > stockupLpn.LPN_WG_LIMIT)
                        {
                            //满
                            decimal can_lpn_wgt = stockupLpn.LPN_WG_LIMIT - stockupLpn.LPN_WGT;  //板子重量上限-当前板子已有的重量=剩余的能装的重量
                            
                            // No weight headroom is left, so the loop exits without assigning this
                            // row.
                            if (can_lpn_wgt <= 0) break;//异常处理
                            // Whole units that fit by weight. For example, limit 100, current 90
                            // and dec_count 3 give headroom 10 and 10/3 truncated to 3 units, or 9
                            // weight, which reaches 99.
                            decimal can_stockup_qty = Math.Truncate(CommonMethod.GetDecValue(can_lpn_wgt / dec_count));  //按照总重量计算，能装多少单位的商品
                            

                            /*比例与重量计算*/
                            decimal lpn_wgt = stockupLpn.LPN_WGT;
                            decimal? dec_count2 = can_stockup_qty * dec_count;
                            decimal? lpn_wgt2 = lpn_wgt + dec_count2;
                            if (can_stockup_qty >= 1)
                            {
                                // Guards against the truncated count still exceeding the limit by
                                // backing off one unit.
                                if (lpn_wgt2 > stockupLpn.LPN_WG_LIMIT)
                                {
                                    can_stockup_qty = can_stockup_qty - 1;
                                }
                            }
                            if (can_stockup_qty < 1)
                            {
                                // An empty pallet cannot take even one unit, so the line is left as it is.
                                if (stockupLpn.LPN_WGT == 0 && stockupLpn.LPN_VOL == 0) break;//异常处理
                                lpnFullMethod(stockupLpnList, stockupLpn);
                            }
                            else
                            {
                                if (can_stockup_qty >= 1)
                                {                                 

                                    // Volume of the weight-based quantity, rounded to 6 places and
                                    // added to the current volume before the volume re-check.
                                    var oVol = can_stockup_qty / packDetailVol.PACK_QTY * cs_vol;
                                    oVol = decimal.Round(CommonMethod.GetDecValue(oVol), 6);

                                    //按体积再校正可装数量
                                    can_stockup_qty = forupdteQty(CommonMethod.GetDecPlus(can_stockup_qty), CommonMethod.GetDecPlus(stockupLpn.LPN_VOL, oVol), stockupLpn.LPN_VOL_LIMIT, CommonMethod.GetDecPlus(dec_vol));
                                    // After the volume correction an empty pallet that still takes
                                    // less than one unit stops the loop.
                                    if (can_stockup_qty < 1 && stockupLpn.LPN_WGT == 0 && stockupLpn.LPN_VOL == 0) break;//异常处理

                                    // Volume and weight are recomputed from the corrected quantity
                                    // before they are added to the pallet totals.
                                    oVol = can_stockup_qty / packDetailVol.PACK_QTY * cs_vol;
                                    var oWgt = can_stockup_qty * dec_count;

                                    stockupLpn.LPN_VOL = CommonMethod.GetDecPlus(stockupLpn.LPN_VOL, oVol);
                                    stockupLpn.LPN_WGT = CommonMethod.GetDecPlus(stockupLpn.LPN_WGT, oWgt);

                                    //满
                                    stockupLpn.FULL = "Y";

                                    // The requested quantity is kept so the leftover can be split
                                    // off after the row is cut down to what fits.
                                    var rtnSQTY = item.STOCKUP_QTY;
                                    // The row keeps at most the quantity that fits; a smaller
                                    // request stays unchanged.
                                    item.STOCKUP_QTY = item.STOCKUP_QTY >= can_stockup_qty ? can_stockup_qty : item.STOCKUP_QTY;
                                    //更新库存对ID
                                    item.TO_LPN_ID = stockupLpn.TO_LPN_ID;

                                    var newlpn = setStockupLPNArrange(stockupLpn);
                                    stockupLpnList.Add(newlpn);

                                    if (rtnSQTY > can_stockup_qty)
                                    {
                                        // A JSON round trip makes a separate copy of the row,
                                        // which becomes the remainder line.
                                        var shippingorder = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(item, false));

                                        // The remainder gets the leftover quantity and the next
                                        // LINE_ID before it is inserted.
                                        shippingorder.STOCKUP_QTY = rtnSQTY - can_stockup_qty;
                                        shippingorder.LINE_ID = stockLineId++;
                                        _repo.Insert(shippingorder);

                                        item = shippingorder;//剩余数量拆成新明细继续装板
                                        // Restarts the retry loop with the remainder row against
                                        // the newly appended pallet.
                                        continue;
                                    }
                                }

                                // Reached when the row fitted entirely after the cut, so no
                                // remainder is needed.
                                break;
                            }

                            continue;
                        }
                    }

                    //3 按体积超
                    if (!(stockupLpn.LPN_VOL + lpn_vol2 > stockupLpn.LPN_VOL_LIMIT)) break;

                    // Remaining volume headroom; zero or negative exits without assigning the row.
                    decimal can_lpn_vol = stockupLpn.LPN_VOL_LIMIT - stockupLpn.LPN_VOL;  //板子体积上限-当前板子已有的体积=剩余的能装的体积
                    if (can_lpn_vol <= 0) break;//异常处理

                    // Whole units that fit by volume. For example, limit 2.0, current 1.5 and
                    // dec_vol 0.12 give 0.5/0.12 truncated to 4 units, bringing the total to 1.98.
                    decimal can_vol_qty = Math.Truncate(CommonMethod.GetDecValue(can_lpn_vol / dec_vol));  //按照总体积计算，能装多少单位的商品
                    decimal? lpn_vol3 = stockupLpn.LPN_VOL + can_vol_qty * dec_vol;
                    if (can_vol_qty >= 1)
                    {
                        if (lpn_vol3 > stockupLpn.LPN_VOL_LIMIT)
                        {
                            can_vol_qty = can_vol_qty - 1;
                        }
                    }
                    // As in the weight case, an empty pallet stops the loop, while a partly loaded
                    // pallet is closed and the loop retries on its successor.
                    if (can_vol_qty < 1)
                    {
                        // An empty pallet cannot take even one unit, so the line is left as it is.
                        if (stockupLpn.LPN_WGT == 0 && stockupLpn.LPN_VOL == 0) break;//异常处理
                        lpnFullMethod(stockupLpnList, stockupLpn);
                    }
                    else
                    {
                        // Weight and rounded volume of the units that fit are added to the pallet,
                        // which is then flagged full.
                        var vWgt = can_vol_qty * dec_count;
                        var vVol = can_vol_qty / packDetailVol.PACK_QTY * cs_vol;
                        vVol = decimal.Round(CommonMethod.GetDecValue(vVol), 6);

                        stockupLpn.LPN_VOL = CommonMethod.GetDecPlus(stockupLpn.LPN_VOL, vVol);
                        stockupLpn.LPN_WGT = CommonMethod.GetDecPlus(stockupLpn.LPN_WGT, vWgt);

                        //满
                        stockupLpn.FULL = "Y";

                        var rtnVQTY = item.STOCKUP_QTY;
                        // The row is reduced to the volume-fitting quantity, and a successor
                        // pallet is appended for whatever remains.
                        item.STOCKUP_QTY = item.STOCKUP_QTY >= can_vol_qty ? can_vol_qty : item.STOCKUP_QTY;
                        //更新库存对ID
                        item.TO_LPN_ID = stockupLpn.TO_LPN_ID;

                        var newlpn = setStockupLPNArrange(stockupLpn);
                        stockupLpnList.Add(newlpn);

                        // Nothing is left over, so the row is done; otherwise the remainder is
                        // copied, inserted and processed in the next pass.
                        if (!(rtnVQTY > can_vol_qty)) break;

                        var shippingorder = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(item, false));

                        shippingorder.STOCKUP_QTY = rtnVQTY - can_vol_qty;
                        shippingorder.LINE_ID = stockLineId++;
                        _repo.Insert(shippingorder);

                        item = shippingorder;//剩余数量拆成新明细继续装板
                    }
                }

                // Persists the original line. Remainder rows were inserted during the loop, and
                // the work is committed per original line.
                _repo.Update(orderstock[index]);
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 当前板子置满，并新上一块板
        /// </summary>
        /// <param name="stockupLpnList"></param>
        /// <param name="LPNArr"></param>
        private void lpnFullMethod(List<StockupLPNArrange> stockupLpnList, StockupLPNArrange LPNArr)
        {
            // Adding zero leaves both totals as they are; the pallet only gets flagged full and a
            // successor is appended for the caller's retry.
            LPNArr.LPN_VOL = CommonMethod.GetDecPlus(LPNArr.LPN_VOL, 0m);
            LPNArr.LPN_WGT = CommonMethod.GetDecPlus(LPNArr.LPN_WGT, 0m);
            LPNArr.FULL = "Y";
            var newlpn = setStockupLPNArrange(LPNArr);
            stockupLpnList.Add(newlpn);
        }

        /// <summary>
        /// 由出库明细生成补货明细
        /// </summary>
        /// <param name="shippOrderDetail"></param>
        /// <returns></returns>
        private shipping_stockup_detail SetShippingStockUoDetail(v_shipping_detail_list shippOrderDetail)
        {
            // Copies identity, pack and wave fields from the shipping detail with status New;
            // STOCKUP_QTY, TO_LPN_ID and LINE_ID are not set here.
            return new shipping_stockup_detail()
            {
                OWNER_ID = shippOrderDetail.OWNER_ID,
                SKU_OWNER_ID = shippOrderDetail.SKU_OWNER_ID,
                SKU_ID = shippOrderDetail.SKU_ID,
                WH_ID = shippOrderDetail.WH_ID,
                SHIPPING_ORDER_ID = shippOrderDetail.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = shippOrderDetail.LINE_ID,
                STOCKUP_STATUS_SC = OrderStockupStatus.New,
                PACK_ID = shippOrderDetail.PACK_ID,
                UOM_ID = shippOrderDetail.UOM_ID,
                EA_UOM_ID = shippOrderDetail.EA_UOM_ID,
                PACK_QTY = shippOrderDetail.PACK_QTY,
                WAVE_ID = shippOrderDetail.WAVE_ID,
                CUSTOMER_ID = shippOrderDetail.CUSTOMER_ID
            };
        }

        /// <summary>
        /// 获取可分配库存
        /// </summary>
        /// <param name="stockData"></param>
        /// <param name="wavetemp"></param>
        /// <param name="StrategyFirst"></param>
        /// <param name="invWhere"></param>
        /// <returns></returns>
        public List<vinventory> Getvinventory(object stockData, wave_template wavetemp, string StrategyFirst = "N", string invWhere = "")
        {
            // Collects an extra WHERE fragment and an ORDER BY clause that are passed as the third
            // argument to the named SQL.
            string orderBy = "";
            string where = string.Empty;
            // Fields are read from stockData by name, so any object exposing ROTATION_RULE_ID,
            // OWNER_ID and SKU_ID can be passed.
            string rotationRuleId = CommonMethod.GetModelFieldValue(stockData, "ROTATION_RULE_ID", false);
            string ownerId = CommonMethod.GetModelFieldValue(stockData, "OWNER_ID", false);
            string skuId = CommonMethod.GetModelFieldValue(stockData, "SKU_ID", false);

            //没有周转规则时取货主的周转规则
            if (string.IsNullOrEmpty(rotationRuleId))
            {
                // With no rotation rule on the data, the owner's rule is used when one exists;
                // otherwise the query falls back to the default ordering alone.
                var ownerModel = _repo.GetByID<owner>(new object[] { ownerId });
                if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.ROTATION_RULE_ID))
                {
                    rotationRuleId = ownerModel.ROTATION_RULE_ID;
                }
            }

            //补货范围
            if (!string.IsNullOrEmpty(wavetemp.WAVE_STOCKUP_SCOPE))
            {
                // Comma-separated location usages become an escaped IN list. For example, "A,B"
                // gives IN ('A','B') after the trailing comma is trimmed.
                var scopeList = wavetemp.WAVE_STOCKUP_SCOPE.Split(',').ToList();
                string scopes = string.Empty;
                for (var index = 0; index < scopeList.Count; index++)
                {
                    scopes = scopes + "'" + EscapeSqlValue(scopeList[index]) + "',";
                }
                if (!string.IsNullOrEmpty(scopes))
                {
                    where += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", scopes.TrimEnd(','));
                }
            }

            //库位过滤条件
            var filters = _repo.GetByQuery<wave_template_location_filter>(s => s.WAVE_TEMPLATE_ID == wavetemp.WAVE_TEMPLATE_ID, true, false);
            // Template location filter rows are converted into rule entries that name
            // "table.field", ordered by LINE_ID, and built into a single SQL condition.
            if (filters != null && filters.Count > 0)
            {
                string filterWhere = QtRuleSet.BuildSqlWhereByRuleForDB(filters.Select(s => new RuleSetValue()
                {
                    SortId = Convert.ToInt32(s.LINE_ID),
                    FiledValue = s.WAVE_FILTER_TABLE + "." + s.WAVE_FILTER_FIELD,
                    Group = s.WAVE_GROUP,
                    Logic = s.WAVE_LOGIC,
                    Op = s.OPERATOR,
                    Val = s.WAVE_FILTER_VALUE
                }).ToList(), null).ToString();
                where += string.Format(" AND {0} ", filterWhere);
            }

            //分配库区
            if (!string.IsNullOrEmpty(wavetemp.ALLOCATED_ZONE_ID))
            {
                // Allocated zones are turned into an escaped IN list on LOCATION.ZONE_ID in the
                // same way as the scopes.
                var zoneList = wavetemp.ALLOCATED_ZONE_ID.Split(',').ToList();
                string zones = string.Empty;
                for (var index = 0; index < zoneList.Count; index++)
                {
                    zones = zones + "'" + EscapeSqlValue(zoneList[index]) + "',";
                }
                if (!string.IsNullOrEmpty(zones))
                {
                    where += string.Format(" AND LOCATION.ZONE_ID IN ({0}) ", zones.TrimEnd(','));
                }
            }

            where += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";
            where += invWhere;

            //周转规则排序
            if (!string.IsNullOrEmpty(rotationRuleId))
            {
                orderBy = CommonMethod.RotationRuleList2Sql(CacheMethod.GetRotationRuleDetailList(rotationRuleId, _unity));
            }

            // Default order puts the smallest available quantity first (inventory minus allocated,
            // picked, putaway, hold and takeup), then the shortest distance, then the logical
            // location.
            string defaultOrder = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";
            if (!string.IsNullOrEmpty(orderBy))
            {
                // "Y" puts the default order ahead of the rotation rule order; any other value
                // puts the rotation rule first.
                if (StrategyFirst == "Y")
                {
                    orderBy = string.Format(" ORDER BY {0},{1}", defaultOrder, orderBy);
                }
                else
                {
                    orderBy = string.Format(" ORDER BY {0},{1}", orderBy, defaultOrder);
                }
            }
            else
            {
                orderBy = string.Format(" ORDER BY {0} ", defaultOrder);
            }

            // Owner and SKU are passed to the "GETMANUALALLOCATE" statement as separate arguments,
            // followed by the combined filter and ordering text.
            string sql = DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, new string[] { ownerId, skuId, where + orderBy });
            return CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, sql);
        }


        #endregion
    }
}
