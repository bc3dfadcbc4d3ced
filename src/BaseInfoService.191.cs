/*
 * Cancels the putaway of inventory move lines by pointing them and their pick records at a new
 * target location, then confirms those pick records through _invInfoService.DetailConfirm. The
 * input is checked first, and the matching move lines are read once. Each line is then handled in
 * its own try block, so one failing line adds an "N" entry and the loop goes on. A line is either
 * moved whole, or split when a smaller quantity is given for a single line. GetPutawaydetail only
 * packs its arguments into a PutawayInfo and passes them to the overload that takes that object.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Configration;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ResultEntity;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

using Dapper;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
using Quantum.Framework.Infrastructure.Startup;
using SCM.WMS7.DTO.Enum.FullBoxHub;
using Microsoft.EntityFrameworkCore.Internal;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础数据服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 取消上架_01

        /// <summary>
        /// 取消整板上架
        /// </summary>
        /// <param name="moveId">单据号</param>
        /// <param name="lineId">单据行号</param>
        /// <param name="toLoc">移动到货位</param>
        /// <param name="qty">操作数量</param>
        /// <returns></returns>
        public List<WebApiResult> ExecCancelOrderPutawayWhole(string moveId, decimal? lineId, string toLoc, decimal? qty, WHConfigQueryDTO wh)
        {
            // Reset for every line at the start of the loop, so the final check only ever sees the
            // confirmation output for the current line.
            List<SyncResult> res = new List<SyncResult>();

            // Collects one result per move line processed. Early validation failures throw instead
            // of adding to this list.
            List<WebApiResult> _Res = new List<WebApiResult>();
            var user = UserContext.GetLoginUser();
            // Every repository and service below is resolved from the container returned for this
            // warehouse, so they share its unit of work.
            var worker = UnityTool.GetUnityContainer(ref wh);

            worker.Resolve<CrudRepository<inv_move>>();
            var _inv_move_detailCrud = worker.Resolve<CrudRepository<inv_move_detail>>();
            var _inv_move_pick_detailCrud = worker.Resolve<CrudRepository<inv_move_pick_detail>>();

            var locationCrud = worker.Resolve<CrudRepository<location>>();
            var coreUw = worker.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var _locationSrv = worker.Resolve<ILocationService>();

            //禁止工作单元自动检测，紧紧作为查询所用
            coreUw.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // These checks and the location lookup run before any line is touched, so a bad
            // request throws to the caller rather than producing per-line results.
            if (string.IsNullOrWhiteSpace(moveId))
            {
                throw new BusinessException(C.R("WebApiService_000317"));
            }
            if (string.IsNullOrWhiteSpace(toLoc))
            {
                throw new BusinessException(C.R("上架目标货位不允许为空"));
            }
            // Trimmed once here, but later assignments trim again. Whitespace-only values were
            // already rejected above.
            toLoc = toLoc.Trim();


            //验证 toloc 是否存在
            if (!worker.CR(locationCrud).GetQueryableByQuery(s => s.LOC == toLoc).Any())
            {
                throw new BusinessException(C.R("上架目标货位不存在"));
            }

            // Only detail lines of this move whose MOVE_STATUS_SC is 20 are candidates.
            var _invMoveDetails = worker.CR(_inv_move_detailCrud).GetQueryableByQuery(s => s.MOVE_ID == moveId && s.MOVE_STATUS_SC == 20);
            // A missing qty counts as 0. That only matters when a single line is targeted, since
            // without lineId every line takes the whole-line path.
            decimal _qty = qty ?? 0;
            // When one line is named, a positive quantity is required, because it decides between
            // a whole move and a split.
            if (lineId != null)
            {
                _invMoveDetails = _invMoveDetails.Where(s => s.LINE_ID == lineId);
                if (_qty <= 0)
                {
                    throw new BusinessException(C.R("WebApiService_000082"));
                }
            }

            // Materialised here so the loop can update entities while it enumerates.
            var invMoveDetails = _invMoveDetails.ToList();

            // Nothing matched the move id, status and optional line, so the call fails as a whole.
            if (invMoveDetails.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000333"));
            }


            foreach (var moveDetail in invMoveDetails)
            {
                try
                {
                    res = new List<SyncResult>();
                    // The pick records that belong to this move line. The whole-line path
                    // relocates them, and the split path divides them.
                    var crs_move_pk_details = worker.CR(_inv_move_pick_detailCrud).GetQueryableByQuery(s => s.MOVE_ID == moveId && s.LINE_ID== moveDetail.LINE_ID).ToList();

                    // Whole-line case: no line was named, or the quantity equals the line
                    // quantity. For example, MOVE_QTY 10 with qty 10 lands here, qty 4 takes the
                    // split branch, and qty 12 takes the final else.
                    if (lineId == null || moveDetail.MOVE_QTY == _qty) //移动行
                    {
                        #region 整箱
                        moveDetail.TO_LOC = toLoc.Trim();
                        locationCrud.GetByID(toLoc.Trim());
                        #endregion

                        // The location strategy check runs before any update. If it throws, the
                        // catch records the line as failed and nothing for it is committed.
                        _locationSrv.LocValidateCheck(toLoc, LocStrategyOperationType.CancelPutaway, LocStrategyBusinessType.OutBoundInvMove, new LocStrategyData
                        {
                            Qty = moveDetail.MOVE_QTY,
                            LpnId = moveDetail.TO_LPN_ID,
                            CaseId = moveDetail.TO_CASE_ID,
                            SkuId = moveDetail.SKU_ID,
                            OwnerId = moveDetail.OWNER_ID,
                            Loc = moveDetail.TO_LOC,
                            KeyLot = moveDetail.KEY_LOT,
                            OrderId = moveDetail.MOVE_ID
                        });

                        _inv_move_detailCrud.Update(moveDetail);

                        // Every pick record of the line follows it to the new location.
                        crs_move_pk_details.ForEach(m =>
                        {
                            m.TO_LOC = toLoc.Trim();
                            _inv_move_pick_detailCrud.Update(m);
                        });

                        // Changes are committed before confirmation. A later confirmation error is
                        // reported through the catch.
                        coreUw.Commit();

                        var guids = crs_move_pk_details.Select(s => s.GUID).ToList();

                        // With no pick records, nothing is confirmed, res stays empty and the line
                        // reports success.
                        if (guids.Count > 0)
                        {
                            // The pick GUIDs are passed as one comma-separated string.
                            string _str_guids = string.Join(",", guids.ToArray());

                            res = _invInfoService.DetailConfirm(moveDetail.MOVE_ID, moveDetail.LINE_ID.ToString(), _str_guids);
                            if (res.Any(a => a.IS_OK == "N"))
                            {
                                throw new BusinessException(res.First(f => f.IS_OK == "N").ERROR_MSG);
                            }
                        }
                    }

                    else if (moveDetail.MOVE_QTY > _qty)
                    {
                        #region 部分
                        var _lineId = worker.CR(_inv_move_detailCrud).GetByQuery(m => m.MOVE_ID == moveId).Max(m => m.LINE_ID) + 1;
                        inv_move_detail newDetail = new inv_move_detail();
                        // Copies all fields of the original line. The number, location and
                        // quantities are then overwritten.
                        newDetail = moveDetail.MapData(new inv_move_detail());
                        // 受影响的移动单，新加明细
                        newDetail.LINE_ID = _lineId;
                        newDetail.TO_LOC = toLoc.Trim();
                        locationCrud.GetByID(toLoc.Trim());

                        newDetail.MOVE_QTY = _qty;
                        newDetail.MOVE_ALLOCATED_QTY = _qty;

                        _locationSrv.LocValidateCheck(toLoc, LocStrategyOperationType.CancelPutaway, LocStrategyBusinessType.OutBoundInvMove, new LocStrategyData
                        {
                            Qty = newDetail.MOVE_QTY,
                            LpnId = newDetail.TO_LPN_ID,
                            CaseId = newDetail.TO_CASE_ID,
                            SkuId = newDetail.SKU_ID,
                            OwnerId = newDetail.OWNER_ID,
                            Loc = newDetail.TO_LOC,
                            KeyLot = newDetail.KEY_LOT,
                            OrderId = newDetail.MOVE_ID
                        });


                        _inv_move_detailCrud.Insert(newDetail);


                        // The original keeps the rest. MOVE_QTY 10 with qty 4 leaves 6 here and 4
                        // on the new line.
                        moveDetail.MOVE_QTY = moveDetail.MOVE_QTY - _qty;
                        moveDetail.MOVE_ALLOCATED_QTY = moveDetail.MOVE_ALLOCATED_QTY - _qty;
                        _inv_move_detailCrud.Update(moveDetail);


                        //数量处理
                        decimal alc_qty = _qty;


                        // GUIDs of the pick records that end up on the new line, whether moved
                        // whole or newly created, for confirmation later.
                        List<string> alc_pd_guids = new List<string>();
                        // The pick records of the original line are walked in the order they were
                        // read, until the split quantity is used up. Picks smaller than what
                        // remains are moved whole onto the new line. The pick that reaches the
                        // remainder is split. For example, picks of 3 and 5 with qty 4 move the
                        // 3, then copy 1, and the second pick drops to 4.
                        foreach (var item in crs_move_pk_details)
                        {
                            // Only used in the split branch. When the whole pick is moved, this
                            // object stays unused.
                            inv_move_pick_detail alloc_det = new inv_move_pick_detail();
                            // Once the split quantity is used up, later picks stay on the original
                            // line unchanged.
                            if (alc_qty > 0)
                            {
                                // The comparison is strict, so a pick exactly equal to the
                                // remainder goes to the else branch. A pick of 4 with 4 remaining
                                // is copied as 4, and the original drops to 0.
                                if (item.MOVE_QTY < alc_qty)
                                {
                                    //关系数量大于分配明细数量 新增推荐数据，并调整操作数
                                    // The whole pick record is repointed to the new line.
                                    item.LINE_ID = _lineId;
                                    item.TO_LOC = toLoc.Trim();
                                    alc_qty -= item.MOVE_QTY.GetDecValue();

                                    _inv_move_pick_detailCrud.Update(item);

                                    alc_pd_guids.Add(item.GUID);

                                }
                                else
                                {
                                    //剩余操作数 小于 分配明细数量 拆分分配数据作为新数据推荐，并调整 分配明细操作数量
                                    alloc_det = item.MapData(new inv_move_pick_detail());
                                    // A fresh GUID in "N" format (32 hex digits, no hyphens) keeps
                                    // the copy distinct from the pick it was split from.
                                    alloc_det.GUID = Guid.NewGuid().ToString("N");
                                    alloc_det.LINE_ID = _lineId;
                                    alloc_det.TO_LOC = toLoc.Trim();

                                    alloc_det.MOVE_QTY = alc_qty;
                                    alc_pd_guids.Add(alloc_det.GUID);

                                    _inv_move_pick_detailCrud.Insert(alloc_det);

                                    //调整原数据
                                    item.MOVE_QTY = item.MOVE_QTY - alc_qty;

                                    _inv_move_pick_detailCrud.Update(item);
                                    // Zeroing the remainder makes the check above skip every later
                                    // pick.
                                    alc_qty = 0;
                                }
                            }
                        }

                        // Commits the new line, the reduced original and the pick changes together
                        // before confirming.
                        coreUw.Commit();


                        if (alc_pd_guids.Count > 0)
                        {
                            string _str_alc_pd_guids = string.Join(",", alc_pd_guids.ToArray());
                            //推荐数据自动执行确认
                            res = _invInfoService.DetailConfirm(moveId, _lineId.ToString(), _str_alc_pd_guids, wh);
                            if (res.Any(a => a.IS_OK == "N"))
                            {
                                throw new BusinessException(res.First(f => f.IS_OK == "N").ERROR_MSG);
                            }
                        }
                        #endregion

                    }
                    else
                    {
                        // The quantity exceeds the line quantity. The line is reported as failed,
                        // with no ID set, and is left unchanged.
                        _Res.Add(new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = C.R($"moveId:{moveDetail.MOVE_ID},LINE_ID:{moveDetail.LINE_ID}没有可取消上架的数据")
                        });
                        // Skips the success or failure entry below, so this line gets exactly one
                        // result.
                        continue;
                    }


                    // The result comes from the DetailConfirm output held in res for this line. When no
                    // confirmation ran on this pass, res is empty.
                    if (res.FirstOrDefault(f => f.IS_OK == "N") == null)
                    {
                        // QTY echoes the requested qty. When qty is null, the nullable ToString
                        // yields an empty string.
                        _Res.Add(new WebApiResult
                        {
                            EXEC_RESULT = "Y",
                            ID = moveId,
                            STATUS = ReplenishmentStatus.Conmplete.ToString(),
                            CHN_STATUS = "成功",
                            QTY = qty.ToString()
                        });
                    }
                    else
                    {
                        // Uses the message of the first confirmation entry.
                        _Res.Add(new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ID = moveId,
                            CHN_STATUS = "失败",
                            ERROR_MSG = res[0].ERROR_MSG
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception for this line, including a confirmation error thrown above,
                    // becomes an "N" entry carrying its message, and the loop goes on with the
                    // next line.
                    _Res.Add(new WebApiResult
                    {
                        EXEC_RESULT = "N",
                        ID = moveId,
                        CHN_STATUS = "失败",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            // One entry per candidate line in read order. For example, two matching lines give two
            // entries, whatever their outcome.
            return _Res;
        }
        #endregion


        ///// <summary>
        ///// 获取当前货位的上架详情
        ///// </summary>
        ///// <param name="receiptid"></param>
        ///// <param name="caseid"></param>
        ///// <param name="lpnid"></param>
        ///// <param name="ownerid"></param>
        ///// <param name="wh"></param>
        ///// <param name="skuid"></param>
        ///// <param name="skulot"></param>
        ///// <uapi>WMS-基础服务-根据当前货位和容器ID, 获取关系单信息</uapi>
        ///// <returns></returns>
        public PutawayQueryResult GetPutawaydetail(string receiptid, string caseid,
           string lpnid, string ownerid, string skuid, LotAttributeDTO skulot, WHConfigQueryDTO wh, string externalid = "")
        {
            // Each parameter is copied into the matching PutawayInfo property. externalid defaults
            // to an empty string when it is omitted.
            return GetPutawaydetail(
                new PutawayInfo
                {
                    Receipt_Id = receiptid,
                    Case_Id = caseid,
                    LPN_Id = lpnid,
                    Owner_Id = ownerid,
                    SKU_Id = skuid,
                    SKU_Lot = skulot,
                    WH = wh,
                    External_Id = externalid
                });
        }
    }
}
