/*
 * Finds status-OK locations that hold available stock of a SKU and returns them as InvLpnQueryDTO
 * rows. It also resolves the outbound port and location state for a returned LPN. SearchInvLpn
 * first narrows the locations. It then either passes the matching inventory to
 * Allocate3DPassageLocGroup for automatic recommendation, or orders the locations by the caller's
 * row, column and level sort tokens. The inventory list is then shaped in one of two ways: one row
 * per inventory record, enriched from active lpn records, when setting SYS-10189 is on in the
 * manual path; otherwise one row per location. GetLocForReturnAndOverLap combines an inventory sum
 * with the latest confirmed outbound stockup device task for the LPN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.Framework.Api.Base;
using Quantum.Framework.ExceptionEx;
using Quantum.Framework.Extension;
using Quantum.Framework.WebApp.DBHelper;
using SCM.Contract.BaseParameter;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.RuleValidateService;
using SCM.WMS7.Service.Common.CallOrderRecommend;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using System.Data;
using Quantum.Framework.WorkContext;
using SCM.WMS7.Service.Common.PrintSortPathLog;
using SCM.Contract.WebWork;
using System.ServiceModel;

using SCM.WMS7.Service.Common.PrintSortPathLog;
using SCM.Contract.WebWork;
using System.ServiceModel;
using Quantum.Framework.Exceptions;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.LPD.Implements;
using SCM.WMS7.Model.Models.Custom;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.AllocateLocGroup;
using SCM.WMS7.Service.OutBound;
using Quantum.Applications;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Model.IOTDTO;
using SCM.WMS7.Service.Cloud.ExternalSystem;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        /// <summary>
        /// Returns candidate locations for skuId. zoneId always filters when non-empty. The rowNum,
        /// columnNum and levelNum filters and the sort list apply only when isAutoRecommend is
        /// false; levelNum applies only when above zero, and sort must then be non-null.
        /// recommendQty only limits the automatic path.
        /// </summary>
        public List<InvLpnQueryDTO> SearchInvLpn(string skuId, string zoneId, string rowNum, string columnNum, decimal? levelNum, List<string> sort, bool isAutoRecommend, decimal recommendQty)
        {
            List<InvLpnQueryDTO> invLpnQueryDTO = new List<InvLpnQueryDTO>();

            //获取剩余库存
            List<vinventory> invList = new List<vinventory>();

            var lpnIds = new List<string>();

            // Only rows with a positive AVAILABLE_QTY qualify, which also makes the later
            // AVAILABLE_QTY.Value read non-null.
            var invQueryable = repo.GetQueryableByQuery<vinventory>(c => c.SKU_ID == skuId && c.AVAILABLE_QTY.HasValue == true && c.AVAILABLE_QTY > 0, false);

            // Status is compared upper-cased, so "ok" or "Ok" also pass.
            var locQueryable = repo.GetQueryableByQuery<location>(c => c.STATUS.ToUpper() == "OK", false);

            if (!string.IsNullOrEmpty(zoneId))
            {
                locQueryable = locQueryable.Where(c => c.ZONE_ID == zoneId);
            }
            if (isAutoRecommend)
            {
                {
                    // Location codes are loaded into memory so the inventory query can filter with
                    // a Contains list.
                    var loc = locQueryable.Select(c => c.LOC).ToList();
                    invQueryable = invQueryable.Where(c => loc.Contains(c.LOC));
                    // The row order returned by GenerateInvs is kept and decides which rows
                    // survive the quantity cut below.
                    invList = unity.Resolve<Allocate3DPassageLocGroup>().GenerateInvs(invQueryable).ToList();
                    // With recommendQty of zero or less, every generated row is kept.
                    if (invList.Count > 0 && recommendQty > 0)
                    {
                        var generatedInvs = invList;
                        invList = new List<vinventory>();
                        foreach (var item in generatedInvs)
                        {
                            // recommendQty is replaced by what GetDecReduce returns for this row's
                            // INV_QTY. The row is added before the check, so the row that brings
                            // the value to zero or below is still included.
                            recommendQty = CommonMethod.GetDecReduce(item.INV_QTY, recommendQty);
                            invList.Add(item);
                            if (recommendQty <= 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(rowNum))
                {
                    locQueryable = locQueryable.Where(c => c.ROW == rowNum);
                }
                if (!string.IsNullOrEmpty(columnNum))
                {
                    locQueryable = locQueryable.Where(c => c.COLUMN == columnNum);
                }
                if (levelNum != null && levelNum.Value > 0)
                {
                    locQueryable = locQueryable.Where(c => c.LOC_LEVEL == levelNum);
                }
                // The filtered query is cast so the sort steps below can chain OrderBy and ThenBy
                // on one variable.
                var orderLocQueryable = locQueryable as IOrderedQueryable<location>;
                if (sort.Count == 0)
                {
                    //默认行关降序 列序升序 库位等级升序
                    orderLocQueryable = orderLocQueryable.OrderByDescending(c => c.ROW)
                        .ThenBy(c => c.COLUMN).ThenBy(c => c.LOC_LEVEL);
                }
                else
                {
                    // The first recognized token starts the ordering with OrderBy or
                    // OrderByDescending, and each later token adds a ThenBy tier. For example,
                    // ["column_desc","row_asc"] sorts by COLUMN descending, then ROW ascending.
                    // Unknown tokens are ignored and leave the flag unchanged, so a list of only
                    // unknown tokens leaves the locations unordered.
                    bool isFirstSort = true;
                    foreach (var item in sort)
                    {
                        switch (item)
                        {
                            case "row_asc":
                                orderLocQueryable = isFirstSort == true ?
                                orderLocQueryable.OrderBy(c => c.ROW) : orderLocQueryable.ThenBy(c => c.ROW);
                                isFirstSort = false;
                                break;
                            case "row_desc":
                                orderLocQueryable = isFirstSort == true ?
                                orderLocQueryable.OrderByDescending(c => c.ROW) : orderLocQueryable.ThenByDescending(c => c.ROW);
                                isFirstSort = false;
                                break;
                            case "column_asc":
                                orderLocQueryable = isFirstSort == true ?
                                orderLocQueryable.OrderBy(c => c.COLUMN) : orderLocQueryable.ThenBy(c => c.COLUMN);
                                isFirstSort = false;
                                break;
                            case "column_desc":
                                orderLocQueryable = isFirstSort == true ?
                                orderLocQueryable.OrderByDescending(c => c.COLUMN) : orderLocQueryable.ThenByDescending(c => c.COLUMN);
                                isFirstSort = false;
                                break;
                            case "level_asc":
                                orderLocQueryable = isFirstSort == true ?
                                orderLocQueryable.OrderBy(c => c.LOC_LEVEL) : orderLocQueryable.ThenBy(c => c.LOC_LEVEL);
                                isFirstSort = false;
                                break;
                            case "level_desc":
                                orderLocQueryable = isFirstSort == true ?
                                orderLocQueryable.OrderByDescending(c => c.LOC_LEVEL) : orderLocQueryable.ThenByDescending(c => c.LOC_LEVEL);
                                isFirstSort = false;
                                break;
                        }
                    }
                }
                // Materializing the ordered locations fixes the sequence the results will follow.
                var loc = orderLocQueryable.ToList().Select(c => c.LOC).ToList();
                // One query fetches inventory for all chosen locations, but it does not return
                // rows in location order.
                var invs = invQueryable.Where(c => loc.Contains(c.LOC)).ToList();
                // Rebuilds invList location by location so the rows follow the sorted location
                // sequence.
                foreach (var item in loc)
                {
                    invList.AddRange(invs.Where(c => c.LOC == item).ToList());
                }
            }

            // Per-row output applies only on the manual path; automatic recommendation always ends
            // in the grouped output below.
            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189", null) && !isAutoRecommend)  
            {
                // Distinct LPN ids let the active lpn records be fetched in one query.
                lpnIds = invList.Select(c => c.LPN_ID).ToList().Distinct().ToList();
                var useLpnDetails = repo.GetByQuery<lpn>(c => c.IS_ACTIVE == "Y" && 
                                     lpnIds.Contains(c.LPN_ID)).ToList();

                foreach (var item in invList)
                {
                    // Each inventory row becomes one result with its available quantity; LPN_TYPE
                    // carries skuId.
                    InvLpnQueryDTO invLpn = new InvLpnQueryDTO()  
                    {
                        LOC = item.LOC,
                        INV_QTY = item.AVAILABLE_QTY.Value,
                        LPN_TYPE = skuId,
                    };

                    var useLpnDtail = useLpnDetails.FirstOrDefault(c => c.LPN_ID == item.LPN_ID);

                    // When an active lpn record matches, its LPN_TYPE_SC is added and its
                    // PALLET_POSITION replaces the inventory location; otherwise the inventory LOC
                    // stays.
                    if (useLpnDtail != null)
                    {
                        invLpn.LPN_TYPE_SC = useLpnDtail.LPN_TYPE_SC;
                        invLpn.LOC = useLpnDtail.PALLET_POSITION;
                    }
                    invLpnQueryDTO.Add(invLpn);


                }
            }
            else
            {
                //整理返回值
                foreach (var item in invList.GroupBy(c => c.LOC))
                {
                    // One row per distinct location, in order of first appearance, so the sequence
                    // from sorting or recommendation is kept; quantities are not filled here.
                    InvLpnQueryDTO invLpn = new InvLpnQueryDTO()
                    {
                        LOC = item.Key,
                        LPN_TYPE = skuId,
                    };

                    invLpnQueryDTO.Add(invLpn);
                }
            }
            return invLpnQueryDTO;
        }
        /// <summary>
        /// Two flags that both default to false.
        /// </summary>
        class PackingOptions
        {
            public bool ForceNewload { get; set; } = false;
            public bool IsReviewGenLoad { get; set; } = false;
        }

        //15712 根据退货上架推荐暂存区整托库位
        public object GetLocForReturnAndOverLap(string sourceLpn, string stockupLoc)
        {
            // Total INV_QTY of sourceLpn at stockupLoc, which is zero when no inventory rows
            // match.
            var invtoryQty = repo.GetByQuery<vinventory>(x => x.LPN_ID == sourceLpn && x.LOC == stockupLoc, true).Sum(x => x.INV_QTY);

            var context = unitofWork.DataContext;
            // Both task tables are read without change tracking because the query only reads.
            var deviceTasks = context.device_interactive_task.AsNoTracking();
            var devicedetailTask = context.device_interactive_task_detail.AsNoTracking();
            // Picks the SHIPPING_PORT_LOC of the most recently updated confirmed OutBound Stockup
            // task whose details include sourceLpn and whose port is not blank.
            var standPoint = (from deviceTask in deviceTasks
                              join deviceTaskDetail in devicedetailTask
                              on deviceTask.DEVICE_INTERACTIVE_TASK_ID equals deviceTaskDetail.DEVICE_INTERACTIVE_TASK_ID
                              where deviceTask.EXECUTE_STATUS == ((int)EnumExecuteStatus.Confirmed)
                              && deviceTask.MODULE == "OutBound"
                              && deviceTask.TASK_TYPE == "Stockup"
                              && deviceTaskDetail.LPN_ID == sourceLpn
                              && !string.IsNullOrWhiteSpace(deviceTask.SHIPPING_PORT_LOC)
                              orderby deviceTask.UPDATED_DATE descending
                              select deviceTask.SHIPPING_PORT_LOC).FirstOrDefault();
            // Without such a task there is no port to return, so a BusinessException stops the
            // call.
            if (string.IsNullOrWhiteSpace(standPoint))
            {
                throw new BusinessException("没有查询到出库口");
            }
            var locIsOk = stockupLoc;
            // When the LPN has nothing left at stockupLoc, OR_LOC_IS_OK carries that location's
            // LOCATION_UDF3 value instead of the location code.
            if (invtoryQty == 0)
            {
                locIsOk = repo.Get<location>(x => x.LOC == stockupLoc).LOCATION_UDF3;
            }
            // Anonymous result: LOC is the shipping port and INV_QTY the summed quantity.
            return new
            {
                LOC = standPoint,
                OR_LOC_IS_OK = locIsOk,
                INV_QTY = invtoryQty
            };
        }
    }


}
