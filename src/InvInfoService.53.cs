/*
 * Allocates stock to the lines of one inventory move and records a pick detail for each piece of
 * stock taken. The move is loaded and checked first. Each eligible line is then matched against
 * available inventory, optionally limited to locations whose usage is in the comma-separated
 * LocUsage list. Pick details are inserted and posted to inventory through the shared unit of
 * work. The line's status and allocated quantity are updated and committed before the next line
 * starts. Every outcome, success or failure, is returned as a SyncResult keyed by the move ID, so
 * callers read the list rather than catch exceptions.
 */
using Quantum.FrameWork.WebApp;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Cont;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.DynamicExpress;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.DynamicExpress.Builders;
using System.Linq.Expressions;
using BaseService = Quantum.FrameWorkCore.BaseClass.Service.BaseService;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {

        /// <summary>
        /// Returns one result per move line that was processed or rejected. A missing move, a
        /// closed move or a move without lines gives a single failed entry. LocUsage is an optional
        /// comma-separated list of location usage codes; when it is empty, the inventory search is
        /// not limited by location.
        /// </summary>
        public List<SyncResult> ZalnolorMoveAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, string moveid, string LocUsage = "")
        {
            List<SyncResult> rt = new List<SyncResult>();
            var invMoveService = unity.Resolve<CrudRepository<inv_move>>();
            var invMoveDetailService = unity.Resolve<CrudRepository<inv_move_detail>>();
            var invPickDetailService = unity.Resolve<CrudRepository<inv_move_pick_detail>>();
            var vinventoryService = unity.Resolve<CrudRepository<vinventory>>();
            var locationService = unity.Resolve<CrudRepository<location>>();
            var invServices = unity.Resolve<SCM.WMS7.Service.Inv.InvCommonMethod>();
            var invTransRecordService = unity.Resolve<InvTransRecord>();
            // The move is loaded outside the try block, so a failure in this lookup reaches the
            // caller instead of becoming a SyncResult.
            var moveModel = invMoveService.GetByID(moveid);
            try
            {
                if (moveModel == null)
                {
                    rt.Add(new SyncResult() { WH_ID = "", DATA_ID = "", DATA_LINE_ID = "", LOG_ID = moveid, IS_OK = "N", ERROR_MSG = C.R("VAS_000348") });
                    return rt;
                }

                if (moveModel.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
                {
                    rt.Add(new SyncResult() { WH_ID = "", DATA_ID = "", DATA_LINE_ID = "", LOG_ID = moveid, IS_OK = "N", ERROR_MSG = C.R("VAS_000331") });
                    return rt;
                }


                // All lines of the move are allocated in one pass. A rejected line adds a failed
                // result and the loop continues, so one bad line does not stop the others.
                var invMoveDetaillist = invMoveDetailService.GetByQuery(s => s.MOVE_ID == moveModel.MOVE_ID);
                if (invMoveDetaillist != null && invMoveDetaillist.Count > 0)
                {
                    decimal totalAllocQty;
                    totalAllocQty = 0;
                    foreach (var item in invMoveDetaillist)
                    {
                        // Only lines that are New, PartAllocated or PartConfirmed can still take
                        // an allocation. Lines in any other status are reported and skipped.
                        if (!item.MOVE_STATUS_SC.Equals(InvMoveStatus.New)
                            && !item.MOVE_STATUS_SC.Equals(InvMoveStatus.PartAllocated)
                            && !item.MOVE_STATUS_SC.Equals(InvMoveStatus.PartConfirmed))
                        {
                            rt.Add(new SyncResult() { WH_ID = "", DATA_ID = moveModel.EXTERNAL_MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), LOG_ID = moveid, IS_OK = "N", ERROR_MSG = C.R("VAS_000332") });
                            continue;
                        }

                        // The destination location must exist and have a code before any stock is
                        // reserved for the line.
                        var toLocModel = locationService.GetByID(item.TO_LOC);
                        if (toLocModel == null || string.IsNullOrEmpty(toLocModel.LOC))
                        {
                            rt.Add(new SyncResult() { WH_ID = "", DATA_ID = moveModel.EXTERNAL_MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), LOG_ID = moveid, IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000403"), item.TO_LOC) });
                            continue;
                        }

                        var packdata = CacheMethod.GetPackDetail(item.PACK_ID, "3", unity);
                        // The move line is copied into an inventory-view shape so the shared
                        // helper can turn its filled attributes into search conditions. Rows with
                        // zero or less available quantity are then excluded.
                        var vinventory = WmsAutoMapper.Mapper.Map<inv_move_detail, vinventory>(item);
                        var searchPara = invServices.GetSearchParaByModel<vinventory>(vinventory);
                        searchPara.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "AVAILABLE_QTY",
                            Method = QueryMethod.GreaterThan,
                            Value = 0,
                        });

                        if (!string.IsNullOrEmpty(LocUsage))
                        {
                            // Empty entries are dropped, so "A,,B" gives the codes A and B. If no
                            // location has one of these usages, no LOC condition is added and the
                            // search stays unrestricted.
                            List<string> _locUsage = LocUsage.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            var locmodel = locationService.GetByQuery(s => _locUsage.Contains(s.LOC_USAGE_SC)).ToList();
                            if (locmodel != null && locmodel.Count > 0)
                            {
                                var loc_CodeList = locmodel.Select(q => q.LOC).Distinct().ToList();

                                searchPara.QueryModel.Items.Add(new ConditionItem()
                                {
                                    Field = "LOC",
                                    Method = QueryMethod.InList,
                                    Value = loc_CodeList.ToArray()
                                });
                            }
                        }
                        var vinventoryList = vinventoryService.GetByPage(searchPara).ToList();
                        // No matching stock means nothing is reserved for the line and its status
                        // is left unchanged.
                        if (vinventoryList == null || vinventoryList.Count == 0)
                        {
                            rt.Add(new SyncResult() { WH_ID = "", DATA_ID = moveModel.EXTERNAL_MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), LOG_ID = moveid, IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000404"), item.SKU_ID) });
                            continue;
                        }

                        // Rows with the least available quantity are used first, and ties go to
                        // the earliest produce date. For example, a need of 10 against rows of 3,
                        // 5 and 8 takes 3, then 5, then 2 from the 8 row.
                        vinventoryList = vinventoryList.OrderBy(s => s.AVAILABLE_QTY).ThenBy(q => q.PRODUCE_DATE).ToList();

                        //移位数
                        var moveSurQty = item.MOVE_QTY - CommonMethod.GetDecValue(item.MOVE_ALLOCATED_QTY) - CommonMethod.GetDecValue(item.MOVE_CONFIRM_QTY);
                        // Pick details are collected here and only inserted after the excess check
                        // below, so trimmed entries are never written.
                        List<inv_move_pick_detail> ipdList = new List<inv_move_pick_detail>();
                        foreach (var vinventoryDetail in vinventoryList)
                        {
                            if (!(vinventoryDetail.AVAILABLE_QTY == 0) && moveSurQty > 0)
                            {
                                // The pick detail starts as a copy of the move line. Each
                                // attribute below keeps the line's own value when one was given;
                                // otherwise it takes the value from the inventory row being drawn
                                // from.
                                inv_move_pick_detail ipdModel = CommonMethod.MapData<inv_move_detail, inv_move_pick_detail>(item, new inv_move_pick_detail());
                                if (string.IsNullOrEmpty(item.LOT))
                                {
                                    ipdModel.LOT = vinventoryDetail.LOT;
                                }
                                else
                                {
                                    ipdModel.LOT = item.LOT;
                                }

                                if (string.IsNullOrEmpty(item.KEY_LOT))
                                {
                                    ipdModel.KEY_LOT = vinventoryDetail.KEY_LOT;
                                }
                                else
                                {
                                    ipdModel.KEY_LOT = item.KEY_LOT;
                                }

                                if (string.IsNullOrEmpty(item.LOC))
                                {
                                    ipdModel.LOC = vinventoryDetail.LOC;
                                }
                                else
                                {
                                    ipdModel.LOC = item.LOC;
                                }

                                if (CommonMethod.CheckIsNull(item.LPN_ID))
                                {
                                    ipdModel.LPN_ID = vinventoryDetail.LPN_ID;
                                }
                                else
                                {
                                    ipdModel.LPN_ID = item.LPN_ID;
                                }

                                if (CommonMethod.CheckIsNull(item.CASE_ID))
                                {
                                    ipdModel.CASE_ID = vinventoryDetail.CASE_ID;
                                }
                                else
                                {
                                    ipdModel.CASE_ID = item.CASE_ID;
                                }

                                // When the line names no destination, the pick stays in the row's
                                // own location. The same fallback to the source applies to the
                                // destination LPN and case.
                                if (string.IsNullOrEmpty(item.TO_LOC))
                                {
                                    ipdModel.TO_LOC = vinventoryDetail.LOC;
                                }
                                else
                                {
                                    ipdModel.TO_LOC = item.TO_LOC;
                                }

                                if (CommonMethod.CheckIsNull(item.TO_LPN_ID))
                                {
                                    ipdModel.TO_LPN_ID = vinventoryDetail.LPN_ID;
                                }
                                else
                                {
                                    ipdModel.TO_LPN_ID = item.TO_LPN_ID;
                                }

                                if (CommonMethod.CheckIsNull(item.TO_CASE_ID))
                                {
                                    ipdModel.TO_CASE_ID = vinventoryDetail.CASE_ID;
                                }
                                else
                                {
                                    ipdModel.TO_CASE_ID = item.TO_CASE_ID;
                                }
                                // Each pick detail gets a new 32-character hex key, formed as a
                                // GUID with its hyphens removed.
                                ipdModel.GUID = Guid.NewGuid().ToString().Replace(@"-", @"");


                                // takeQty is capped by both the row's stock and the remaining
                                // need. The line's allocated total, the remaining need and the
                                // running total all move by the same amount, which keeps them
                                // consistent.
                                decimal takeQty = Math.Min(CommonMethod.GetDecValue(vinventoryDetail.AVAILABLE_QTY), CommonMethod.GetDecValue(moveSurQty));
                                item.MOVE_ALLOCATED_QTY = item.MOVE_ALLOCATED_QTY + takeQty;
                                // Each pick line takes the available quantity of its inventory
                                // row, but no more than what is still needed.
                                ipdModel.MOVE_QTY = takeQty;
                                moveSurQty = moveSurQty - takeQty;
                                totalAllocQty += ipdModel.MOVE_QTY.Value;

                                // Null fields are normalised and audit fields are filled before
                                // the detail is queued for insert.
                                CommonMethod.ConvertNULL<inv_move_pick_detail>(ipdModel);
                                AutoFillModelData<inv_move_pick_detail>(ipdModel, true);

                                ipdList.Add(ipdModel);

                                // moveSurQty reaches zero here when the last row covers what is
                                // left.
                                if (moveSurQty <= 0)
                                {
                                    break;
                                }
                            }
                        }


                        //修改inv_move_pick_detail多出数据
                        if (item.MOVE_ALLOCATED_QTY > item.MOVE_QTY)
                        {
                            // If the allocated total exceeds the ordered quantity, the largest
                            // pick detail that fits within the excess is dropped. Its quantity is
                            // taken off the allocated total, and at most one detail is removed per
                            // line. For example, an excess of 4 with details of 6, 4 and 2 removes
                            // the 4.
                            decimal? sustionQty = item.MOVE_ALLOCATED_QTY - item.MOVE_QTY;
                            ipdList = ipdList.OrderByDescending(t => t.MOVE_QTY).ToList();
                            foreach (var pickDetail in ipdList)
                            {
                                if (pickDetail.MOVE_QTY <= sustionQty)
                                {
                                    ipdList.Remove(pickDetail);
                                    item.MOVE_ALLOCATED_QTY = item.MOVE_ALLOCATED_QTY - pickDetail.MOVE_QTY;
                                    break;
                                }
                            }
                        }






                        // Each kept pick detail is inserted and its quantity posted as a move
                        // allocation through the shared unit of work. These changes are saved
                        // together with the line update at the commit below.
                        foreach (var pickDetail in ipdList)
                        {
                            invPickDetailService.Insert(pickDetail);
                            invTransRecordService.ExecuteSpInventory(_unitofWork, pickDetail, "inv_move_pick_detail", "N", InvOperationType.MoveAllocate, CommonMethod.GetDecValue(pickDetail.MOVE_QTY));
                        }

                        // When some quantity was allocated but a need remains, the line becomes
                        // PartAllocated. If nothing was allocated, moveSurQty still equals
                        // MOVE_QTY and the status is not touched.
                        if (moveSurQty < item.MOVE_QTY)
                        {
                            if (moveSurQty > 0)
                            {
                                item.MOVE_STATUS_SC = InvMoveStatus.PartAllocated;
                            }
                        }

                        // A fully covered need marks the line Allocated. This also applies when
                        // earlier allocations or confirmations already covered it.
                        if (moveSurQty <= 0)
                        {
                            item.MOVE_STATUS_SC = InvMoveStatus.Allocated;
                        }
                        invMoveDetailService.Update(item);
                        // Committing per line means lines finished earlier stay saved if a later
                        // line throws.
                        _unitofWork.Commit(true);

                        rt.Add(new SyncResult() { WH_ID = moveModel.WH_ID, DATA_ID = moveModel.EXTERNAL_MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), LOG_ID = moveid, IS_OK = "Y", ERROR_MSG = C.R("InvInfoService_000405") });
                    }
                }
                else
                {
                    // The move exists but has no lines, so a single failed result is returned for
                    // the whole move.
                    rt.Add(new SyncResult() { WH_ID = "", DATA_ID = moveModel.EXTERNAL_MOVE_ID, DATA_LINE_ID = "", LOG_ID = moveid, IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000406") });
                }

            }
            catch (Exception ex)
            {
                // Any exception adds one failed entry carrying the exception message. Results
                // already added for committed lines remain in the list.
                rt.Add(new SyncResult() { WH_ID = "", DATA_ID = moveModel.EXTERNAL_MOVE_ID, DATA_LINE_ID = "", LOG_ID = moveid, IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000407"), ex.Message.ToString()) });
            }


            return rt;
        }
    }
}
