/*
 * Collects the IDs of open warehouse documents (putaway receipts, shipping orders, replenishments
 * or inventory counts) whose detail lines sit on locations or zones the logged-in user is granted.
 * ExecAddAuthAreaOrLocByOrderID returns null when area authorisation is off. Otherwise it picks
 * the location or zone list and hands it to OutRenturnMain, which dispatches on the type code and
 * reports back, through its ref parameter, the column the IDs belong to. GetValidAuthorizationLocs
 * wraps GetAuthorizationLocs and turns its marker first entries into business exceptions. The
 * nested utw class carries shipping order IDs from the pick query to the stock-up query.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InboundIDP;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RecMatchData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateDispatch;
using SCM.WMS7.Service.Outbound.PickUp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// The orders found on open pick lines, and the filter that keeps the stock-up rows of
        /// those orders.
        /// </summary>
        public class utw
        {
            /// <summary>
            /// Starts empty, so dsoq rejects every row until OutRenturnMain assigns the distinct
            /// pick-line order IDs.
            /// </summary>
            public List<string> shippingorderids = new List<string>();
            /// <summary>
            /// Used as a Where predicate on stock-up rows; true only when the row's order also
            /// appears among the pick-line orders, by exact string match.
            /// </summary>
            public bool dsoq(ShippingStockupQuery s) => shippingorderids.Contains(s.SHIPPING_ORDER_ID);
        }

        /// <summary>
        /// The documents of the type (PK: shipping orders) that touch the locations the current
        /// user is granted; null when area authorisation is off, i.e. no restriction. locList,
        /// when given, is taken as the granted locations (zones outside the None level).
        /// </summary>
        public static List<string> ExecAddAuthAreaOrLocByOrderID(string type, WHConfigQueryDTO wh, IWmsWorkContext unity = null, List<string> AreaList = null, string execstep = null, List<string> locList = null, AreaAuthFilterLevel filterLevel = AreaAuthFilterLevel.None)
        {
            // When no context is passed, one is obtained from wh; wh is passed by ref, so that
            // call may also replace it.
            unity = unity ?? global::SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            // Null, not an empty list, signals no restriction, so callers can tell it apart from a
            // user with no matching documents.
            if (!IsAreaAuthSwitchOn(unity))
            {
                return null;
            }
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            // A caller-supplied non-empty list skips the lookup and is used as is, whether it
            // holds locations or zones.
            var locids = locList;
            if (locids == null || locids.Count == 0)
            {
                // At the None level the list holds locations, and the lookup can throw a
                // BusinessException when the user lacks area, zone or location rights; at other
                // levels it holds zone IDs.
                locids = filterLevel == AreaAuthFilterLevel.None
                    ? GetValidAuthorizationLocs(loginUser, sessionId, wh, false, unity, AreaList)
                    : GetAuthorizationZones(loginUser, sessionId, wh, false, unity, AreaList);
            }
            // The column name reported back through the ref parameter is not used by this method.
            string fieldName = null;
            // A null login user yields a null user ID, which is what the PK None-level SQL then
            // filters on.
            return OutRenturnMain(unity, unity.Resolve<UnitOfWork<scmwmsContext>>(), type, locids, loginUser?.UserID, ref fieldName, execstep, filterLevel);
        }

        #region  获取单据
        /// <summary>
        /// 获取有权限的单据号
        /// type：单据类型
        /// locids:需要查询的库位或则分区
        /// userid
        /// </summary>
        private static List<string> OutRenturnMain(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, String type, List<string> locids, string userid, ref string fieldName, string execstep = null, AreaAuthFilterLevel filterLevel = AreaAuthFilterLevel.None)
        {
            // Raw-SQL access is needed only by the PK branch; the other branches query through the
            // EF context.
            var _crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            List<List<string>> locids1 = new List<List<string>>();
            int locidsIndex = 0;
            // Lists above 1000 entries are split into batches of at most 1000, so each Contains
            // becomes a bounded IN list; the PK branch ignores the batches.
            if (locids.Count > 1000)
            {
                while (true)
                {
                    var GetLocidsByConsTotal =
                     locids.Skip(locidsIndex * 1000)
                    .Take(1000).ToList();
                    if (GetLocidsByConsTotal.Count == 0)
                        break;
                    locids1.Add(GetLocidsByConsTotal);
                    // A short batch means the end was reached. With 2300 IDs: batches of 1000,
                    // 1000 and 300, stopping on 300 < 500. With 2700 the last batch is 700, so one
                    // more pass yields an empty batch and breaks there.
                    if (GetLocidsByConsTotal.Count < 500)
                        break;
                    locidsIndex++;
                }
            }
            else
            {
                // 1000 or fewer IDs form a single batch; an empty list makes the Contains filters
                // match nothing.
                locids1.Add(locids);
            }
            var sexccontext = string.Empty;
            object sexcparam = null;
            // An unrecognised type falls through to the empty list at the end and leaves fieldName
            // untouched.
            switch (type)
            {
                case "PT":
                    var ptids = new List<string>();
                    foreach (var grpids in locids1)
                    {
                        //获取上架单未完成的上架单明细
                        var lstputdetail = _unitofWork.DataContext.putaway_detail.AsNoTracking().Where(w => !new[] { PutawayStatus.Complete }.Contains(w.PT_STATUS_SC) && grpids.Contains(w.LOC)).ToList();
                        // IDs are de-duplicated within each batch only, so a receipt with lines in
                        // two batches appears twice.
                        ptids.AddRange(lstputdetail.Select(s => s.RECEIPT_ID).Distinct().ToList());
                    }
                    fieldName = "RECEIPT_ID";
                    return ptids;
                case "PK":
                    CommonMethod.utw utw = new CommonMethod.utw();
                    // At the None level the user's rights are joined in SQL by user ID and locids
                    // is not used; at other levels locids is taken as zone IDs and bound as an IN
                    // list.
                    if (filterLevel == AreaAuthFilterLevel.None)
                    {
                        sexccontext = @"SELECT SHIPPING_ORDER_ID,LOC,ALLOCATED_QTY,PICKED_QTY,REVIEWED_QTY FROM SHIPPING_PICK_DETAIL WHERE ORDER_STATUS_SC NOT IN ('150','60') AND LOC IN (SELECT LOC FROM LOCATION A JOIN AREA_DETAIL B ON A.ZONE_ID = B.ZONE_ID JOIN USER_AREA C ON B.AREA_ID = C.AREA_ID WHERE USER_ID = @userid)";
                        sexcparam = new { userid };
                    }
                    else
                    {
                        sexccontext = @" SELECT SHIPPING_ORDER_ID,SPD.LOC,ALLOCATED_QTY,PICKED_QTY,REVIEWED_QTY
                                        FROM SHIPPING_PICK_DETAIL SPD
                                        INNER JOIN location l ON spd.loc = l.loc
                                        WHERE ORDER_STATUS_SC NOT IN('150','60') AND l.ZONE_ID IN @zoneIds";
                        sexcparam = new { zoneIds = locids };
                    }
                    // Each row is one pick line of an order whose status is outside the two
                    // excluded codes.
                    var lstputdetail1 = _crudRepositoryBase.SqlQuery<ShippingPickDetailQuery>(sexccontext, sexcparam);
                    //只有拣货执行作业按钮时，执行按钮控制
                    if (!string.IsNullOrEmpty(execstep))
                    {
                        // An execstep matching none of the three steps leaves all rows in place.
                        // For Review: shipped 0, picked 5, reviewed 5 gives 0, so the line is
                        // dropped; picked 6 would keep it.
                        if (execstep == OrderOptionStep.Pick.ToString())
                        {
                            lstputdetail1 = lstputdetail1.Where(w => w.ALLOCATED_QTY > 0).ToList();
                        }
                        if (execstep == OrderOptionStep.Review.ToString())
                        {
                            lstputdetail1 = lstputdetail1.Where(w => w.SHIPPED_QTY + w.PICKED_QTY - w.REVIEWED_QTY > 0).ToList();
                        }
                        if (execstep == OrderOptionStep.Shipping.ToString())
                        {
                            lstputdetail1 = lstputdetail1.Where(w => w.PICKED_QTY > 0).ToList();
                        }

                    }

                    // These orders form the first part of the result.
                    utw.shippingorderids = lstputdetail1.Select(w => w.SHIPPING_ORDER_ID).Distinct().ToList();
                    var sql = string.Empty;
                    object sqlparam = null;
                    if (filterLevel == AreaAuthFilterLevel.None)
                    {
                        sql = @"SELECT SHIPPING_ORDER_ID,LOC FROM SHIPPING_STOCKUP_DETAIL WHERE STOCKUP_STATUS_SC NOT IN ('150','30') AND LOC IN (SELECT LOC FROM LOCATION A JOIN AREA_DETAIL B ON A.ZONE_ID = B.ZONE_ID JOIN USER_AREA C ON B.AREA_ID = C.AREA_ID WHERE USER_ID = @userid)";
                        sqlparam = new { userid };
                    }
                    else
                    {
                        // The zone-level query reads a view that already carries ZONE_ID, so no
                        // join to the location table is made.
                        sql = @" SELECT SHIPPING_ORDER_ID,LOC 
                                      FROM v_shipping_stockup_detail
                                      WHERE STOCKUP_STATUS_SC NOT IN ('150','30') AND ZONE_ID IN @zoneIds";
                        sqlparam = new { zoneIds = locids };
                    }

                    var lstputdetail2 = _crudRepositoryBase.SqlQuery<ShippingStockupQuery>(sql, sqlparam);

                    // Stock-up rows are narrowed to orders already found on pick lines only when
                    // there are some; with no pick-line orders, every stock-up row is kept.
                    if (lstputdetail2.Any() && utw.shippingorderids.Any()) lstputdetail2 = lstputdetail2.Where(utw.dsoq).ToList();

                    if (lstputdetail2.Any())
                    {
                        // Appends rather than merges. Pick orders A, B and stock-up rows for B and
                        // C give A, B, B, since C is filtered out; with no pick orders, stock-up
                        // rows for B and C give B, C.
                        utw.shippingorderids.AddRange(lstputdetail2.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
                    }
                    // Tells the caller which column the returned IDs belong to.
                    fieldName = "SHIPPING_ORDER_ID";
                    return utw.shippingorderids;
                case "REP":
                    var replenishmentIDs = new List<string>();
                    foreach (var grpids in locids1)
                    {
                        //获取补货计划单未完成的明细
                        var replenishmentList = _unitofWork.DataContext.replenishment.AsNoTracking().Where(w => !new[] { ReplenishmentStatus.Closed.ToString(), ReplenishmentStatus.Conmplete.ToString() }.Contains(w.REPLENISHMENT_STATUS_SC) && grpids.Contains(w.FROM_LOC)).ToList();
                        // REP matches the batch against FROM_LOC, the source location, and keeps
                        // plans not Closed or Conmplete.
                        replenishmentIDs.AddRange(replenishmentList.Select(s => s.REPLENISHMENT_ID).Distinct().ToList());
                    }
                    fieldName = "REPLENISHMENT_ID";
                    return replenishmentIDs;
                case "COUNT":
                    var invcountIDs = new List<string>();

                    foreach (var grpids in locids1)
                    {
                        //除去关闭与已确认状态外的明细
                        var invcountList = _unitofWork.DataContext.inv_count_detail.AsNoTracking().Where(w => !new[] { InvCountStatus.Closed, InvCountStatus.Confirmed }.Contains(w.INVCOUNT_STATUS_SC) && grpids.Contains(w.LOC)).ToList();
                        // Same per-batch de-duplication as PT, so a count ID spanning batches
                        // repeats.
                        invcountIDs.AddRange(invcountList.Select(s => s.INVCOUNT_ID).Distinct().ToList());
                    }
                    fieldName = "INVCOUNT_ID";
                    return invcountIDs;
            }
            // Reached only for types other than PT, PK, REP and COUNT.
            return new List<string>();
        }

        /// <summary>
        /// 加载权限的zoneid 和locid
        /// </summary>
        /// <param name="loginUser">用户信息</param>
        /// <param name="userssid">左边菜单栏的标识</param>
        /// <param name="wh">仓库属性</param>
        /// <param name="isAfreshLoad">是否重新加载 </param>
        /// <returns>List<string>[0]:zoneids ,List<string> [1] :locids</returns>
        public static List<string> GetValidAuthorizationLocs(DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh, bool isAfreshLoad = false, IWmsWorkContext unity = null, List<string> AreaList = null, List<string> zoneList = null, List<string> locList = null)
        {
            // Switch off yields an empty list here, unlike the null from
            // ExecAddAuthAreaOrLocByOrderID.
            if (!CommonMethod.IsAreaAuthSwitchOn(unity))
            {
                return new List<string>();
            }
            // Always requested at the None level, so the result is location IDs; zoneList and
            // locList are passed through.
            var result = CommonMethod.GetAuthorizationLocs(loginUser, userssid, wh, isAfreshLoad, unity, AreaList, zoneList, locList, AreaAuthFilterLevel.None, null);
            if (result.Count > 0)
            {
                // Only the first entry is checked for the marker strings; any other content,
                // markers in later positions included, is returned as the granted locations.
                if (result.FirstOrDefault() == "NOT_RIGHT_AREA")
                {
                    throw new BusinessException(C.R("Common_000039"));//业务区域没有权限请联系管理员分配！
                }
                else if (result.FirstOrDefault() == "NOT_RIGHT_ZONE")
                {
                    throw new BusinessException(C.R("Common_000040"));//分区没有权限请联系管理员分配！
                }
                else if (result.FirstOrDefault() == "NOT_RIGHT_LOC")
                {
                    throw new BusinessException(C.R("Common_000041"));// 库位没有权限请联系管理员分配！
                }
                else
                {
                    return result;
                }
            }
            // An empty lookup result is answered with a new empty list rather than the lookup's
            // own instance.
            return new List<string>();
        }
        #endregion
    }
}
