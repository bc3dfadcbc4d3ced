/*
 * Handles several warehouse tasks: writing measured weight and size onto a packing detail,
 * suggesting an empty putaway location for an empty pallet, finding a customer's occupied
 * convergence location, and choosing a delivery weekday from a customer's routes. The empty-pallet
 * suggestion is the main chain. GetEmptyLpnLoc builds the candidates with raw SQL, an optional
 * putaway-rule fragment and a stock filter. GetColumnList and CalcNextColumn walk the columns in
 * sorted order with wrap-around, and GetSuggestLoc picks a location inside one column.
 * UpdateLocationFlag then moves the LOCATION_UDF1 = "Y" mark, so the next call starts after that
 * column. GetLushunInformation splits the route weekdays around today and picks today, the nearest
 * later day or the earliest earlier day, depending on the order cut-off time.
 */
using Autofac;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;
using Quantum.BusinessFunc;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.ApplicationExtension;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.Account;
using SCM.WMS7.DTO.Api.Garbetro;
using SCM.WMS7.DTO.Api.Common;
using SCM.WMS7.DTO.Api.Inbound;
using SCM.WMS7.DTO.Api.Mobile;
using SCM.WMS7.DTO.Api.TMS7;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.HandlerEvent;
using SCM.WMS7.DTO.ResultModel.Garbetro;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WMS_QCService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {

        /// <summary>
        /// 更新称重明细信息
        /// </summary>
        /// <param name="shippingPackingDetail"></param>
        /// <param name="automaticWeighingDTO"></param>
        private void UpdateWeighingPackingDetail(shipping_packing_detail shippingPackingDetail, AutomaticWeighingDTO automaticWeighingDTO)
        {
            //箱重
            shippingPackingDetail.CARTON_WEIGHT = automaticWeighingDTO.Weight > 0 ? automaticWeighingDTO.Weight : shippingPackingDetail.CARTON_WEIGHT;
            //体积
            shippingPackingDetail.VOLUME = automaticWeighingDTO.Volume > 0 ? automaticWeighingDTO.Volume : shippingPackingDetail.VOLUME;
            //长度（cm）
            shippingPackingDetail.LENGTH = automaticWeighingDTO.Length > 0 ? automaticWeighingDTO.Length : shippingPackingDetail.LENGTH;
            //宽度（cm）
            shippingPackingDetail.WIDTH = automaticWeighingDTO.Width > 0 ? automaticWeighingDTO.Width : shippingPackingDetail.WIDTH;
            //高度（cm）
            shippingPackingDetail.HEIGHT = automaticWeighingDTO.Height > 0 ? automaticWeighingDTO.Height : shippingPackingDetail.HEIGHT;
            //称重日期
            shippingPackingDetail.WEIGHT_DATE = automaticWeighingDTO.Date != null ? automaticWeighingDTO.Date : shippingPackingDetail.WEIGHT_DATE;
            // Each measurement is overwritten only when the DTO carries a positive value (or a
            // non-null date), so a scale that reports 0 for a dimension leaves the stored value in
            // place; the update is only staged through _repo here and this method does not commit
            // it.
            CommonMethod.AutoFillModelData<shipping_packing_detail>(shippingPackingDetail, _unity);
            _repo.Update(shippingPackingDetail);
        }

        /// <summary>
        /// 推荐空托盘上架库位
        /// </summary>
        /// <param name="putawayRuleId">上架规则id</param>
        public string SuggestEmptyLpnPutawayLoc(string putawayRuleId)
        {
            //获取所有空货位
            var locList = GetEmptyLpnLoc(putawayRuleId);
            // GetEmptyLpnLoc returns null when the SQL finds nothing, but it can also return a
            // list emptied by the stock filter, so both cases are checked.
            if (locList == null || !locList.Any())
            {
                return string.Empty;
            }

            //获取列顺序
            var columnList = GetColumnList();


            //筛选优先巷道
            var priorityChannelLoc = _repo.Get<location>(p => p.LOCATION_UDF1 == "Y"
              , false);

            // The location carrying LOCATION_UDF1 = "Y" marks the column of the previous
            // suggestion, and the search starts from that column.
            var currentColumn = priorityChannelLoc?.COLUMN;
            string returnLoc = string.Empty;
            // Without a usable mark, the first sorted column is tried directly, and a hit is
            // marked with no old location to clear.
            if (priorityChannelLoc == null || string.IsNullOrEmpty(currentColumn))
            {
                currentColumn = columnList.First();
                returnLoc = GetSuggestLoc(locList.Where(p => p.COLUMN == currentColumn).ToList());
                if (!string.IsNullOrEmpty(returnLoc))
                {
                    UpdateLocationFlag(returnLoc, "");
                    return returnLoc;
                }
            }
            string nextColumn = string.Empty;
            // originalColumn is where the loop stops. Example: with columns A,B,C and the mark in
            // B, the loop tries C, then A, then B, and stops. With no mark and A already failed,
            // it tries B, C and then A again. If currentColumn is not among the columns, the loop
            // starts at the first column and ends after the last.
            var originalColumn = columnList.Contains(currentColumn) ? currentColumn : columnList.LastOrDefault();
            while (true)
            {
                // Uses the default LocDirection.Q, which steps forward and wraps from the last
                // column to the first.
                nextColumn = CalcNextColumn(columnList, currentColumn);
                returnLoc = GetSuggestLoc(locList.Where(p => p.COLUMN == nextColumn).ToList());
                if (!string.IsNullOrEmpty(returnLoc))
                {
                    // Passing the marked location clears its flag while the new one is set, so the
                    // mark moves instead of being duplicated.
                    UpdateLocationFlag(returnLoc, priorityChannelLoc?.LOC);
                    return returnLoc;
                }
                //如果巷道和当时锁定的巷道一致说明循环结束
                if (nextColumn == originalColumn)
                {
                    break;
                }
                currentColumn = nextColumn;
            }
            // Every column was tried without a hit; the empty string means no suggestion, and the
            // mark stays where it was.
            return string.Empty;
        }

        /// <summary>
        /// 获取空托盘上架列顺序
        /// </summary>
        private List<string> GetColumnList()
        {
            //单深库位、双深库位
            var locType = new List<string> { LocationType.Single, LocationType.Double };
            //货位排序

            Stopwatch stopWath = new Stopwatch();
            stopWath.Start();

            // Columns come from all active single- and double-depth locations regardless of status
            // or stock, so the rotation order stays fixed even when an aisle has no empty slot;
            // excluding empty columns lets CalcNextColumn stop at the first neighbour it reaches.
            var result = _repo.GetQueryableByQuery<location>(p => locType.Contains(p.LOC_CATEGORY_SC) && p.IS_ACTIVE == KVConstant.Y && !string.IsNullOrEmpty(p.COLUMN), false)
                .Select(p => p.COLUMN)
                .Distinct()
                .RemoveNull()
                .OrderBy(s =>s)
                .ToList();

            stopWath.Stop();
            LogEx.LogInfo($"空托盘上架查询列耗时:{stopWath.ElapsedMilliseconds}");


            return result.ToList();
        }

        /// <summary>
        /// 推荐库位
        /// </summary>
        /// <param name="locList"></param>
        /// <returns></returns>
        private string GetSuggestLoc(List<location> locList)
        {
            if (locList == null || !locList.Any())
            {
                return string.Empty;
            }
            var suggestLoc = string.Empty;
            // First choice is a single-depth location, taking the one with the smallest LOC_GROUP.
            suggestLoc = locList.OrderBy(p => p.LOC_GROUP).FirstOrDefault(p => p.LOC_CATEGORY_SC == LocationType.Single)?.LOC;
            if (!string.IsNullOrEmpty(suggestLoc))
            {
                return suggestLoc;
            }
            //先获取分组下的数量是2的组
            var gorupList = locList.OrderBy(p => p.LOC_GROUP).GroupBy(n => n.LOC_GROUP).Where(n => n.Count() > 1).ToList();
            // Next choice is a double-depth pair whose slots are both candidates; groups are
            // ordered by LOC_GROUP and the first one with a non-empty second slot decides.
            if (gorupList.Count > 0)
            {
                foreach (var item in gorupList)
                {
                    var list = item.OrderBy(n => n.PK_LOGICAL_LOC).ToArray();
                    if (string.IsNullOrEmpty(item.Key))
                    {
                        // A pair without a group key, or a group with more than two candidates, is
                        // treated as bad location data and stops the suggestion with an error that
                        // lists the locations.
                        throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000039"), string.Join(",", item.Select(n => n.LOC).ToList())));
                    }
                    if (list.Length != 2)
                    {
                        throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000040"), string.Join(",", item.Select(n => n.LOC).ToList())));
                    }
                    // The slot with the higher PK_LOGICAL_LOC is taken. Example: group G1 holding
                    // L1 (PK 10) and L2 (PK 20) yields L2.
                    suggestLoc = list[1]?.LOC;
                    if (!string.IsNullOrEmpty(suggestLoc))
                    {
                        return suggestLoc;
                    }
                }
            }

            #region 从货位和分组中查询不存在对侧货位的左侧货位
            // Last resort for a slot whose partner is not a candidate: it qualifies only if
            // partner rows exist for its group and none of them holds stock in inv_sku_loc; the
            // partner query does not filter on active or OK status.
            var locGroupIds = locList.Select(p => p.LOC_GROUP).Distinct().RemoveNull().ToList();
            var locIds = locList.Select(p => p.LOC).ToList();

            var locationInfoTwo = _repo.GetByQuery<location>(p => locGroupIds.Contains(p.LOC_GROUP) && !locIds.Contains(p.LOC),
                                                                                                    true, false).ToList();

            var theOtherSideLocIds = locationInfoTwo.Select(p => p.LOC).ToList<string>();

            var withInvLocList = _repo.GetQueryableByQuery<inv_sku_loc>(p => p.INV_QTY > (decimal?)0 && theOtherSideLocIds.Contains(p.LOC), false)
                  .Select(s => s.LOC).Distinct().ToList<string>();
            #endregion


            // Candidates are checked in list order rather than by LOC_GROUP, and a slot with no
            // partner row is skipped.
            foreach (var locItem in locList)
            {
                List<string> loc = locationInfoTwo.Where(p => p.LOC_GROUP == locItem.LOC_GROUP).Select(s => s.LOC).ToList<string>();
                if (loc != null && loc.Any() && !loc.Intersect(withInvLocList).Any())
                {
                    return locItem.LOC;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 计算上架推荐列顺序
        /// </summary>
        /// <param name="columnSortList">列顺序</param>
        /// <param name="currentColumn">当前列</param>
        /// <param name="direction">默认q</param>
        /// <returns></returns>
        private string CalcNextColumn(
            List<string> columnSortList,
            string currentColumn,
            LocDirection direction = LocDirection.Q)
        {
            // An empty list or empty current column is rejected up front, so the stepping below
            // never indexes an empty list.
            if (columnSortList == null || !columnSortList.Any() || string.IsNullOrEmpty(currentColumn))
            {
                throw new BusinessException(C.R("货位列有误,请检查!"));
            }

            // index is the start position, and stepping stops at the first non-empty column or
            // back at the start. Example: in [A,B,C], C with Q gives A, and A with Z gives C. A
            // column not in the list gives -1, which a forward step turns into 0.
            var index = columnSortList.IndexOf(currentColumn);
            string nextColumn = string.Empty;
            while (true)
            {
                var currentIndex = columnSortList.IndexOf(currentColumn);
                //如果是左侧
                if (direction == LocDirection.Q)
                {
                    if ((columnSortList.Count - 1) == currentIndex)
                    {
                        currentIndex = 0;
                    }
                    else
                    {
                        currentIndex++;
                    }

                }
                else if (direction == LocDirection.Z)//右侧
                {
                    if (currentIndex == 0)
                    {
                        currentIndex = (columnSortList.Count - 1);
                    }
                    else
                    {
                        currentIndex--;
                    }
                }
                nextColumn = columnSortList[currentIndex];
                if (!string.IsNullOrEmpty(nextColumn) || currentIndex == index)
                {
                    break;
                }
                //如果是获取列错误,循环执行
                currentColumn = columnSortList[currentIndex];

            }
            return nextColumn;
        }

        /// <summary>
        /// 获取空托盘上架拣货位
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns></returns>
        private List<location> GetEmptyLpnLoc(string putawayRuleId)
        {
            var locationStatus = LocationStatus.OK.ToString();

            var locationTypeList = new List<string> { LocationType.Single, LocationType.Double };
            // Values are written into the SQL text directly. The rule fragment is appended after
            // this filter unchanged, so it has to read as a continuation of the WHERE clause.
            StringBuilder stringBuilder = new StringBuilder(@$" SELECT * FROM LOCATION LOCATION WHERE LOCATION.STATUS = 'OK' AND LOCATION.LOC_CATEGORY_SC IN('{CommonMethod.GetSqlIn(locationTypeList)}') AND LOCATION.IS_ACTIVE = '{KVConstant.Y}' AND LOCATION.COLUMN IS NOT NULL AND LOCATION.COLUMN != '' ");

            var builderStr = GetPutawayCondition(putawayRuleId);

            if (!string.IsNullOrEmpty(builderStr))
            {
                stringBuilder.Append(builderStr);
            }

            var locationInfo = _repo.SqlQuery<location>(stringBuilder.ToString());
            if (locationInfo == null || !locationInfo.Any())
            {
                return null;
            }
            // Stocked locations are removed in place from the list that is returned.
            FilterInvQtyLoc(locationInfo);
            return locationInfo;
        }

        /// <summary>Moves the rotation mark (LOCATION_UDF1 = "Y", read above as the priority aisle) from oldLoc to the suggested loc.</summary>
        private void UpdateLocationFlag(string loc, string oldLoc)
        {
            // With no old location only the new one is marked; both updates are committed at once,
            // so the mark is stored before the suggestion is returned.
            var old = string.IsNullOrEmpty(oldLoc) ? null : _repo.GetByID<location>(oldLoc);
            if (old != null)
            {
                old.LOCATION_UDF1 = "";
                _repo.Update(old);
            }
            var current = _repo.GetByID<location>(loc);
            current.LOCATION_UDF1 = "Y";
            _repo.Update(current);
            _unitofWork.Commit();
        }

        /// <summary>Drops from the list the locations that hold stock (INV_QTY above zero), so only empty ones are suggested.</summary>
        private void FilterInvQtyLoc(List<location> locs)
        {
            var locIds = locs.Select(n => n.LOC).ToList();
            // Stock here is read from inv_lot_loc_lpn_case, while GetSuggestLoc checks partner
            // slots against inv_sku_loc.
            var stockLocs = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0).Select(n => n.LOC).Distinct().ToList();
            locs.RemoveAll(n => stockLocs.Contains(n.LOC));
        }

        /// <summary>
        /// 获取上架规则条件
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns></returns>
        private string GetPutawayCondition(string putawayRuleId)
        {
            // A missing rule id, a missing or inactive rule, or a missing active detail each yield
            // an empty fragment, leaving only the base filter.
            if (string.IsNullOrEmpty(putawayRuleId))
            {
                return string.Empty;
            }
            var putawayRuleInfo = _repo.Get<putaway_rule>(p => p.PUTAWAY_RULE_ID == putawayRuleId && p.IS_ACTIVE == KVConstant.Y, false);

            if (putawayRuleInfo == null)
            {
                return string.Empty;
            }

            // The rule id is matched against both PUTAWAY_RULE_ID and PUTAWAY_STRATEGY_ID, so only
            // a detail whose strategy id equals the rule id is used.
            var putawayRuleDetail = _repo.Get<putaway_rule_detail>(p => p.PUTAWAY_RULE_ID == putawayRuleId && p.PUTAWAY_STRATEGY_ID == putawayRuleId && p.IS_ACTIVE == KVConstant.Y, false);
            if (putawayRuleDetail == null)
            {
                return string.Empty;
            }

            return _inboundfunction.GetPutawayRuleCondition(putawayRuleDetail);
        }

        /// <summary>
        /// 查询最近Loc Converge
        /// </summary>
        /// <param name="customerId"></param>
        /// <returns>Loc Converge</returns>
        public string SearchCustomerLocConverge(string customerId)
        {
            #region 查询最近Loc Converge
            //查询最近1天有做订单货位和客户匹配表
            DateTime date = DateTime.Now.AddDays(-1).Date;
            // The window starts at midnight of the previous day: a call at 15:00 covers records
            // created since 00:00 yesterday, which is 24 to 48 hours back depending on the time of
            // the call.
            List<wave_pick_task_customer_loc_cg> customeLoclist = _repo.GetByQuery<wave_pick_task_customer_loc_cg>(p => p.CREATED_DATE >= date && p.CUSTOMER_ID == customerId, true, false);

            //过滤出客户对应的空置的loc Converge
            if (customeLoclist == null || !customeLoclist.Any())
            {
                return string.Empty;
            }

            List<string> locConvergeIds = customeLoclist.Select(p => p.LOC_CONVERGE).Distinct().ToList();
            var status = LocConvergeStatus.Occupy;
            // Only mapped convergence locations in Occupy status count, and the lowest CARGO_ORDER
            // wins; when none matches the result is null, unlike the empty string returned above.
            var locConverge = _repo.GetQueryableByQuery<location_converge>(p => locConvergeIds.Contains(p.LOC_CONVERGE) && p.LOC_CONVERGE_STATUS == status, false).OrderBy(o => o.CARGO_ORDER).ToList().FirstOrDefault();

            #endregion
            return locConverge?.LOC_CONVERGE;
        }

        /// <summary>
        /// 获取路顺信息
        /// </summary>
        /// <param name="customerId">客户Id</param>
        /// <param name="whOrderEndTime">截单时间</param>
        /// <returns></returns>
        public object GetLushunInformation(string customerId, string whOrderEndTime)
        {
            // 路顺集合
            var roadOrderDetailList = _repo.GetByQuery<road_order_detail>(r => r.CUSTOMER_ID == customerId, true, false);
            // A customer with no route detail fails at once, with the same message as the later
            // failures.
            if (!roadOrderDetailList.Any())
            {
                throw new BusinessException("当前路顺不存在该门店，请联系管理员");
            }
            var roadOrderIds = roadOrderDetailList.Select(s => s.ROAD_ORDER_ID).ToList();
            // 路信息集合
            var roadOrderList = _repo.GetByQuery<road_order>(r => roadOrderIds.Contains(r.ROAD_ORDER_ID), true, false); ;
            string[] days = new string[] { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            List<string> luShunList = days.ToList();
            // Only routes whose ROAD_UDF1 is one of the seven weekday names are kept, so the
            // default branch of the switch below only ever receives 周日.
            roadOrderList = roadOrderList.Where(r => luShunList.Contains(r.ROAD_UDF1)).ToList();
            if (!roadOrderList.Any())
            {
                throw new BusinessException("当前路顺不存在该门店，请联系管理员");
            }
            // "dddd" is formatted with the zh-CN culture so the switch gets Chinese names such as 星期一.
            var systemCurrentDay = DateTime.Now.ToString("dddd", new CultureInfo("zh-CN"));
            #region 返回当前星期几
            // curday numbers Monday as 1 through Sunday as 7; any name not matched above falls
            // into the Sunday branch.
            var curday = 0;
            var currentDayStr = string.Empty;
            switch (systemCurrentDay)
            {
                case "星期一":
                    curday = 1;
                    currentDayStr = KVConstant.Week1;//"周一";
                    break;
                case "星期二":
                    curday = 2;
                    currentDayStr = KVConstant.Week2;//"周二";
                    break;
                case "星期三":
                    curday = 3;
                    currentDayStr = KVConstant.Week3;//"周三";
                    break;
                case "星期四":
                    curday = 4;
                    currentDayStr = KVConstant.Week4;//"周四";
                    break;
                case "星期五":
                    curday = 5;
                    currentDayStr = KVConstant.Week5;//"周五";
                    break;
                case "星期六":
                    curday = 6;
                    currentDayStr = KVConstant.Week6;//"周六";
                    break;
                default:
                    curday = 7;
                    currentDayStr = KVConstant.Week7;//"周日";
                    break;
            }
            #endregion

            #region 获取星期几中的正序和逆序集合

            // Distinct on ROAD_UDF1 keeps the Add calls below from hitting a duplicate key when
            // several routes share a weekday.
            Dictionary<int, string> dic_Sequence = new Dictionary<int, string>();
            //查询正列表
            foreach (var ro in roadOrderList.Select(r => r.ROAD_UDF1).Distinct().ToList())
            {
                switch (ro)
                {
                    case "周一":
                        dic_Sequence.Add(1, "周一");
                        break;
                    case "周二":
                        dic_Sequence.Add(2, "周二");
                        break;
                    case "周三":
                        dic_Sequence.Add(3, "周三");
                        break;
                    case "周四":
                        dic_Sequence.Add(4, "周四");
                        break;
                    case "周五":
                        dic_Sequence.Add(5, "周五");
                        break;
                    case "周六":
                        dic_Sequence.Add(6, "周六");
                        break;
                    default: //周日
                        dic_Sequence.Add(7, "周日");
                        break;
                }


            }

            // A customer whose routes run on a single weekday gets that day regardless of today or
            // the cut-off; if GetRoadOrderDetail returns null, the general path below runs.
            road_order_detail result = null;
            //如果路顺表中只有一行记录，返回当前路顺表中记录
            if (dic_Sequence.Values.Count == 1)
            {
                result = GetRoadOrderDetail(
                        dic_Sequence.Values.First(),
                        customerId,
                        roadOrderList,
                        roadOrderDetailList);
                if (result != null)
                {
                    //路顺此处返回的两个参数相对应含义，
                    //第一个参数缩写：RO_WK，描述字段：ROAD_UDF1
                    //第二个参数缩写：RO_RODU_DT_NO，描述字段：ROAD_ORDER_DETAIL_UDF1
                    return new
                    {
                        RO_WK = dic_Sequence.Values.First(),
                        RO_RODU_DT_NO = result.ROAD_ORDER_DETAIL_UDF1
                    };
                }
            }
            //dic_Sequence.Values  中包括的日期不按照顺序即正常情况下表中是周一，周二，周三 ，周四，周五，周六，周日 ，中间可能会缺失其中几个
            //假设数据100% 正确的 
            //获取路顺的正逆序
            var orderWeeks = new List<string>();
            var reverseOrderWeeks = new List<string>();
            // dayDefault keeps today's KVConstant name unless a route runs today, in which case
            // the route's own name replaces it.
            var dayDefault = currentDayStr;
            // Days after today go to reverseOrderWeeks and earlier days go to orderWeeks, both in
            // ascending order. Example: today Wednesday with routes on 周一, 周三 and 周五 gives
            // orderWeeks [周一], reverseOrderWeeks [周五] and dayDefault 周三.
            foreach (var dsq in dic_Sequence.OrderBy(s => s.Key))
            {
                //如果当天大于当前天就是逆序，小于当前天就是正序，否则就是当天
                if (curday < dsq.Key)
                {
                    reverseOrderWeeks.Add(dsq.Value);
                }
                if (curday > dsq.Key)
                {
                    orderWeeks.Add(dsq.Value);
                }
                if (curday == dsq.Key)
                {
                    dayDefault = dsq.Value;
                }
            }

            //注：因为正序肯定是小于当前天，逆序肯定是大于当前天

            //如果截止时间都没有过，直接返回当前路顺表中日期对应的记录
            if (TimeCompare(DateTime.Now.ToShortTimeString().ToString(), whOrderEndTime))
            {
                // Today's route is used only when TimeCompare of the current short time against
                // whOrderEndTime returns true; if no detail is found for it, the fallback day
                // below is tried.
                result = GetRoadOrderDetail(
                    dayDefault,
                    customerId,
                    roadOrderList,
                    roadOrderDetailList);
                if (result != null)
                {
                    //路顺此处返回的两个参数相对应含义，
                    //第一个参数缩写：RO_WK，描述字段：ROAD_UDF1
                    //第二个参数缩写：RO_RODU_DT_NO，描述字段：ROAD_ORDER_DETAIL_UDF1
                    return new
                    {
                        RO_WK = dayDefault,
                        RO_RODU_DT_NO = result.ROAD_ORDER_DETAIL_UDF1
                    };
                }
            }
            //如果截止时间过了 取逆序的第一条，否则取正序的第一条
            //取这一排序的第一个星期几
            var week = GetWeek(dayDefault, reverseOrderWeeks, orderWeeks);

            //获取复合条件的路顺信息
            result = GetRoadOrderDetail(
                    week,
                    customerId,
                    roadOrderList,
                    roadOrderDetailList);
            // When the fallback day also has no detail, the call fails instead of returning an
            // empty result.
            if (result == null)
            {
                throw new BusinessException("当前路顺不存在该门店，请联系管理员");
            }
            //路顺此处返回的两个参数相对应含义，
            //第一个参数缩写：RO_WK，描述字段：ROAD_UDF1
            //第二个参数缩写：RO_RODU_DT_NO，描述字段：ROAD_ORDER_DETAIL_UDF1
            return new
            {
                RO_WK = week,
                RO_RODU_DT_NO = result.ROAD_ORDER_DETAIL_UDF1
            };
            #endregion
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="currentDay"></param>
        /// <param name="reverseOrderWeeks"></param>
        /// <param name="orderWeeks"></param>
        /// <returns></returns>
        private string GetWeek(string currentDay, List<string> reverseOrderWeeks, List<string> orderWeeks)
        {
            // reverseOrderWeeks is ascending, so its first entry is the next route day this week.
            // With no later day, the earliest entry of orderWeeks is the first route day next
            // week. Example: today Wednesday with routes on 周一 and 周二 gives 周一. currentDay is
            // returned only when both lists are empty.
            if (reverseOrderWeeks.Any())
            {
                return reverseOrderWeeks.First();
            }
            if (orderWeeks.Any())
            {
                return orderWeeks.First();
            }
            return currentDay;
        }
    }
}
