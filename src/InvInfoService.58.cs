/*
 * Builds and saves inventory move orders from handheld (RF) requests, and confirms move details.
 * MoveListForRF checks each requested line and finds available inventory that matches owner, SKU,
 * lot and source filters. It spreads the requested quantity over those inventory rows and checks
 * every target location. It then writes the header and detail rows in one database transaction,
 * either as a new order only or as a confirmed move followed by GenralInvTransfer. Loop errors
 * come back as one message in SyncResult, while the same-place and location checks can throw
 * instead. MoveConfirmForRF hands the work to DetailConfirm and joins the failure messages.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtentionMethods;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Structure;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存(移动)信息
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// RF库存移动调用
        /// </summary>
        /// <param name="invmove"></param>
        /// <param name="unity"></param>
        /// <param name="wh"></param>
        /// <param name="IsOnlyCreateOrder">是否只创建订单N，Y，在移动订单明细加上移动确认时间</param>
        /// <param name="IsToCaseInv">是否移动目标箱号Y，是查询目标箱号的库存，否不查询目标箱号的库存</param>
        /// <returns></returns>
        public SyncResult MoveListForRF(InvMoveDTO invmove, IWmsWorkContext unity, WHConfigQueryDTO wh = null, string IsOnlyCreateOrder = "N", string IsToCaseInv = "N", bool isClearToCaseId = false)
        {
            // This runs before anything reads wh, because wh is passed by reference and the order
            // number and header fields read it afterwards.
            SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var mod = unity.Resolve<CrudRepositoryBase>();
            var common = unity.Resolve<InvTransRecord>();
            string strErrorMsg = string.Empty;
            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();

            var invmovedetailList = invmove.invmovedetailList;
            // An empty detail list returns before an order number is drawn; a null list would fail
            // here with an exception.
            if (!invmovedetailList.Any())
            {
                strErrorMsg = C.R("InvInfoService_000415");
                return new SyncResult { ERROR_MSG = strErrorMsg, IS_OK = SyncResult.IS_OK_N };
            }

            var orderid = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh);
            // The header owner comes from the first line only, so SERIAL_CONTROL, SKU_OWNER_ID and
            // the IS_SERIAL check below all use it, even though each line's own ownerid is checked
            // and used for its inventory query.
            string ownerid = invmovedetailList[0].ownerid;
            var owner = mod.GetByID<owner>(ownerid);
            var invmovedto = new InvMoveEditDTO
            {
                WH_ID = wh.WH_GID,
                OWNER_ID = ownerid,
                MOVE_ID = orderid,
                MOVE_STATUS_SC = IsOnlyCreateOrder == "Y" ? InvMoveStatus.New : InvMoveStatus.Confirmed,
                MOVE_MODE_SC = invmove.moveModeSc,
                MOVE_TYPE_SC = invmove.moveTypeSc,
                MOVE_REASON_SC = invmove.moveReasonSc,
                EXTERNAL_MOVE_ID = invmove.externalMoveId,
                EXTERNAL_MOVE_ID2 = invmove.externalMoveId2,
                SERVICE_TYPE = invmove.serviceType,
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owner.SERIAL_CONTROL,
                SKU_OWNER_ID = ownerid,
                MOVE_UDF1 = invmove.MoveUdf1,
                MOVE_UDF2 = invmove.MoveUdf2,
                MOVE_UDF3 = invmove.MoveUdf3,
                MOVE_UDF4 = invmove.MoveUdf4,
                MOVE_UDF5 = invmove.MoveUdf5,
                MOVE_UDF6 = invmove.MoveUdf6,
                MOVE_UDF7 = invmove.MoveUdf7,
                MOVE_UDF8 = invmove.MoveUdf8,
                MOVE_UDF9 = invmove.MoveUdf9,
                MOVE_UDF10 = invmove.MoveUdf10
            };
            // This is the sum of the requested quantities, not of the allocated rows. It becomes
            // TOTAL_MOVE_QTY and, in confirm mode, TOTAL_CONFIRM_QTY.
            decimal? totalQty = 0;


            List<InvMoveDetailEditDTO> moveDetailDto = new List<InvMoveDetailEditDTO>();
            var inbf = unity.Resolve<InboundFunction>();

            // All target locations are loaded in one query before the loop, and each line then
            // looks up its own by exact LOC match.
            var locList = invmove.invmovedetailList.Select(n => n.toloc);//目标库位
            var locs = mod.GetByQuery<location>(n => locList.Contains(n.LOC));

            // The running line number covers every detail row produced, across all request lines,
            // so one request line split over three inventory rows uses three numbers.
            int j = 1;
            for (int i = 0; i < invmovedetailList.Count; i++)
            {
                var tempdeatil = invmovedetailList[i];
                // Every break records a message and ends the loop. Rows already built for earlier
                // lines still go through the same-place and location checks below before the
                // message is returned and nothing is saved.
                if (tempdeatil.qty <= 0)
                {
                    strErrorMsg = C.R("InvInfoService_000416");
                    break;
                }

                var skulot = tempdeatil.skulot;
                if (string.IsNullOrEmpty(tempdeatil.ownerid))
                {
                    strErrorMsg = C.R("VAS_000257");
                    break;
                }
                if (string.IsNullOrEmpty(tempdeatil.skuid))
                {
                    strErrorMsg = C.R("VAS_000259");
                    break;
                }
                //校验目标库位
                if (!string.IsNullOrEmpty(tempdeatil.toloc))
                {
                    var location = locs.FirstOrDefault(n => n.LOC == tempdeatil.toloc);
                    if (location == null)
                    {
                        strErrorMsg = C.R(string.Format(C.R("InboundInfoService_000239"), tempdeatil.toloc));
                        break;
                    }
                    else
                    {
                        if (tempdeatil.toloc != location.LOC)
                        {
                            tempdeatil.toloc = location.LOC;
                        }
                    }
                }

                //查询批次
                List<string> lotList = new List<string>();
                // The skuid value is resolved through the barcode lookup into a list of SKU IDs,
                // which feeds both the lot lookup and the inventory query.
                var skuids = CommonMethod.GetSkuIDBySkuBarcode(tempdeatil.ownerid, tempdeatil.skuid, wh);

                var lotlis = new List<object[]>();
                lotlis.Add(new object[] { "OWNER_ID", tempdeatil.ownerid });
                // The in-memory filter starts with the owner condition; the source and target
                // fields below add their own conditions to it.
                var expression = CommonMethod.ScreenListWhere<vinventory>(null, lotlis);
                // Explicit lots come first. Otherwise lot attributes are turned into lot keys, and
                // finding none is an error. If neither is given, no lot filter applies.
                if (tempdeatil.lots != null && tempdeatil.lots.Count > 0)
                {
                    lotList = tempdeatil.lots;
                }
                else if (!string.IsNullOrEmpty(tempdeatil.skuid) && skulot != null && CommonMethod.CheckModelIsNull(skulot))
                {
                    lotList = CommonMethod.GetLotListByLotAttribute(skuids, skulot, unity);
                    if (lotList.Count == 0)
                    {
                        strErrorMsg = C.R("BaseInfoService_000034");
                        break;
                    }
                }
                //查询源信息
                if (!string.IsNullOrEmpty(tempdeatil.fromloc.GetRealString()))
                {
                    var lotlis2 = new List<object[]>();
                    lotlis2.Add(new object[] { "LOC", tempdeatil.fromloc });
                    expression = CommonMethod.ScreenListWhere<vinventory>(expression, lotlis2);
                }
                if (!string.IsNullOrEmpty(tempdeatil.fromlpnid.GetRealString()))
                {
                    var lotlis3 = new List<object[]>();
                    lotlis3.Add(new object[] { "LPN_ID", tempdeatil.fromlpnid });
                    expression = CommonMethod.ScreenListWhere<vinventory>(expression, lotlis3);
                }
                if (!string.IsNullOrEmpty(tempdeatil.fromcaseid.GetRealString()))
                {
                    var lotlis4 = new List<object[]>();
                    lotlis4.Add(new object[] { "CASE_ID", tempdeatil.fromcaseid });
                    expression = CommonMethod.ScreenListWhere<vinventory>(expression, lotlis4);
                }
                // The target case is used as an inventory filter only when IsToCaseInv is "Y". If
                // fromcaseid is also set, both CASE_ID conditions are added to the same
                // expression.
                if (!string.IsNullOrEmpty(tempdeatil.tocaseid.GetRealString()) && !string.IsNullOrEmpty(IsToCaseInv) && IsToCaseInv == "Y")
                {
                    //新加，其它地方无影响，为了防止从箱码A到箱码B的库存查不出来的。
                    var lotlis5 = new List<object[]>();
                    lotlis5.Add(new object[] { "CASE_ID", tempdeatil.tocaseid });
                    expression = CommonMethod.ScreenListWhere<vinventory>(expression, lotlis5);
                }
                // The database query only returns rows with AVAILABLE_QTY above zero. The built
                // expression is then compiled and applied in memory to that result.
                var repository = mod.GetByQuery<vinventory>(d => d.OWNER_ID == tempdeatil.ownerid && skuids.Contains(d.SKU_ID) && d.AVAILABLE_QTY > 0);
                repository = repository.Where(expression.Compile()).ToList();
                if (lotList.Any())
                {
                    repository = repository.Where(n => lotList.Contains(n.KEY_LOT)).ToList();
                }

                if (!repository.Any())
                {
                    strErrorMsg = C.R("InvInfoService_000408"); break;
                }
                // Sorting by INV_QTY ascending means smaller inventory rows are used up first in
                // the allocation loop.
                List<InvQueryDTO> inventories = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(repository).OrderBy(q => q.INV_QTY).ToList();
                // The occupancy check and the stockup lock processing run on the mapped rows, with
                // USABLE_QTY as the processed field. Rows left with no usable quantity are then
                // dropped.
                CjbMoveStockupOccupancyCheck(unity, inventories);
                unity.Resolve<InvFunction>().ProcessStockupVinventory<InvQueryDTO>(inventories, tempdeatil.ownerid, ProcessStockupFunctionEnum.LockStockup.ToString(), unity, processFieldId: "USABLE_QTY", skuId: tempdeatil.skuid);
                inventories = inventories.Where(n => n.USABLE_QTY > 0).ToList();
                // The request is refused when the usable total is below the requested quantity,
                // and the message includes the usable total found.
                var inv_Qty = inventories.Sum(q => q.USABLE_QTY);
                totalQty = totalQty + tempdeatil.qty;
                var tempQty = tempdeatil.qty;
                if (inv_Qty < tempQty)
                {
                    strErrorMsg = C.R("InvInfoService_000410") + "(" + inv_Qty + ")" + C.R("InvInfoService_000411"); break;
                }
                // For example, a request of 10 against usable rows of 4 and 8 gives a row of 4
                // (leaving 6) and a row of 6 (leaving 0). Any later rows are skipped by the
                // tempQty check.
                foreach (var invInfo in inventories)
                {
                    if (tempQty > 0)
                    {
                        var detailmodel = new InvMoveDetailEditDTO();
                        WmsAutoMapper.Mapper.Map(invInfo, detailmodel);
                        decimal invQty = tempQty >= invInfo.USABLE_QTY ? invInfo.USABLE_QTY : tempQty;
                        tempQty = tempQty >= invInfo.USABLE_QTY ? tempQty - invInfo.USABLE_QTY : 0;
                        detailmodel.MOVE_QTY = invQty;
                        // The confirm quantity is filled only in confirm mode; order-only rows
                        // carry MOVE_QTY alone.
                        if (IsOnlyCreateOrder != "Y")
                        {
                            detailmodel.MOVE_CONFIRM_QTY = invQty;//移动数量
                        }
                        detailmodel.MOVE_STATUS_SC = InvMoveStatus.New;
                        // A blank target location, case or LPN falls back to the source row's own
                        // value, so a line with no targets points back at where the stock already
                        // is.
                        detailmodel.TO_LOC = string.IsNullOrEmpty(tempdeatil.toloc) ? invInfo.LOC : tempdeatil.toloc;
                        detailmodel.TO_CASE_ID = string.IsNullOrEmpty(tempdeatil.tocaseid) ? invInfo.CASE_ID : tempdeatil.tocaseid;
                        // This runs after the fallback above, so when isClearToCaseId is set the
                        // target case is "N/A" whatever was requested or inherited.
                        if (isClearToCaseId)
                        {
                            detailmodel.TO_CASE_ID = "N/A";
                        }
                        detailmodel.TO_LPN_ID = string.IsNullOrEmpty(tempdeatil.tolpnid) ? invInfo.LPN_ID : tempdeatil.tolpnid;
                        detailmodel.MOVE_ID = orderid;

                        detailmodel.TOTAL_GROSS_WGT = tempdeatil.totalGrossWgt;
                        detailmodel.TOTAL_NET_WGT = tempdeatil.totalNetWgt;
                        detailmodel.TOTAL_VOLUME = tempdeatil.totalVolume;

                        detailmodel.IS_SERIAL = inbf.checkSerailControl(unity, ownerid, detailmodel.SKU_ID);
                        moveDetailDto.Add(detailmodel);
                        // LINE_ID is set after Add, which still reaches the stored row because the
                        // list holds the same object.
                        detailmodel.LINE_ID = j;
                        j++;
                    }
                }
            }

            #region ERROR信息
            // The request fails when any row keeps the same location, LPN and case as its source.
            // A line without targets and without isClearToCaseId ends up exactly like this through
            // the fallbacks above.
            if (moveDetailDto.Where(n => n.LOC.Equals(n.TO_LOC) && n.LPN_ID.Equals(n.TO_LPN_ID) && n.CASE_ID.Equals(n.TO_CASE_ID)).ToList().Any())
            {
                throw new BusinessException(C.R("InvInfoService_000376"));
            }
            #endregion

            #region
            var locsids = moveDetailDto.Select(s => s.TO_LOC).Distinct().ToList();
            mod.GetByQuery<location>(q => locsids.Contains(q.LOC));
            var locservice = unity.Resolve<ILocationService>();
            // Each generated row is checked against the location strategy for a storage-transfer
            // move-in. The check uses that row's quantity, target LPN and case, SKU, owner, lot
            // and order id.
            foreach (var item in moveDetailDto)
            {
                locservice.LocValidateCheck(item.TO_LOC, LocStrategyOperationType.StorageTransfer, LocStrategyBusinessType.InventoryMoveIn,
                   new LocStrategyData() { Qty = item.MOVE_QTY, LpnId = item.TO_LPN_ID, CaseId = item.TO_CASE_ID, SkuId = item.SKU_ID, OwnerId = item.OWNER_ID, Loc = item.TO_LOC, KeyLot = item.KEY_LOT, OrderId = item.MOVE_ID });
            }
            #endregion

            var response = new SyncResult();
            // Errors collected in the loop are returned only here, after the checks above, and
            // before any header or detail is written.
            if (!string.IsNullOrEmpty(strErrorMsg))
            {
                response.ERROR_MSG = strErrorMsg;
                response.IS_OK = SyncResult.IS_OK_N;
                return response;
            }
            ///头档数量
            invmovedto.TOTAL_MOVE_QTY = totalQty;


            // Automatic change detection is switched off on the shared context and is not switched
            // back on in this method.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // In order-only mode the header is saved with status 10 and the details with "Y". No
            // pick details are collected and no transfer follows.
            if (IsOnlyCreateOrder == "Y")
            {

                var mytransaction = uow.DataContext.Database.BeginTransaction();
                try
                {
                    SaveInvMoveComfirm(invmovedto, unity, uow, 10,true);//必须不包含任何标记状态，否则会在此函数生成移库单
                    var moveeditresult = SaveInvMoveComplated(moveDetailDto, unity, uow, IsOnlyCreateOrder, "Y");
                    // A non-empty string from SaveInvMoveComplated is an error message. Throwing
                    // it sends control to the catch, which rolls back both the header and the
                    // details.
                    if (!string.IsNullOrEmpty(moveeditresult))
                    {
                        throw new BusinessException(moveeditresult);
                    }
                    mytransaction.Commit();
                    // The user session and login user are read on the calling thread and captured
                    // by the background task that writes the event log after the commit.
                    var userssid = UserContext.GetUserSessionID();
                    var user = UserContext.GetLoginUser();
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto, false), user, userssid, null, null, null, null, wh);
                    });
                    response.DATA_ID = orderid;
                    response.IS_OK = SyncResult.IS_OK_Y;
                }
                catch (Exception e)
                {
                    mytransaction.Rollback();
                    response.ERROR_MSG = e.Message;
                }
            }
            else
            {
                //头档确认数量
                invmovedto.TOTAL_CONFIRM_QTY = totalQty;

                // SaveInvMoveComplated fills this list, and after a successful commit it is handed
                // to GenralInvTransfer.
                List<inv_move_pick_detail> inv_Move_Pick_Details = new List<inv_move_pick_detail>();

                // Confirm mode opens the transaction with ReadCommitted isolation, whereas
                // order-only mode uses the default BeginTransaction.
                var mytransaction = uow.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    SaveInvMoveComfirm(invmovedto, unity, uow, InvMoveStatus.Confirmed,true);
                    var moveeditresult = SaveInvMoveComplated(moveDetailDto, unity, uow, "N", "Y", inv_Move_Pick_Details);
                    if (!string.IsNullOrEmpty(moveeditresult))
                    {
                        throw new BusinessException(moveeditresult);
                    }
                    mytransaction.Commit();
                    var userssid = UserContext.GetUserSessionID();
                    var user = UserContext.GetLoginUser();
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto, false), user, userssid, null, null, null, null, wh);
                    });
                    response.DATA_ID = orderid;
                    response.IS_OK = SyncResult.IS_OK_Y;
                }
                catch (Exception e)
                {
                    mytransaction.Rollback();
                    response.ERROR_MSG = e.Message;
                }

                // This runs only when the move was saved successfully.
                if (response.IS_OK == SyncResult.IS_OK_Y)
                {
                    // This is called after the commit and outside the transaction, so a failure
                    // here does not undo the saved move.
                    GenralInvTransfer(inv_Move_Pick_Details);
                }
            }

            return response;
        }
        /// <summary>
        /// 库存移动确认
        /// </summary>
        /// <param name="moveid"></param>
        /// <param name="guids"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public string MoveConfirmForRF(string moveid, string guids, WHConfigQueryDTO wh = null)
        {
            SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);

            string strErrorMsg = String.Empty;

            // DetailConfirm gets an empty second argument and returns one result per processed
            // detail. Every failed result's message is joined with ";", and an empty return means
            // no result failed.
            var datas = DetailConfirm(moveid, string.Empty, guids, wh);
            if (datas.Where(w => w.IS_OK == SyncResult.IS_OK_N).ToList().Count > 0)
            {
                strErrorMsg = string.Join(";", datas.Where(w => w.IS_OK == SyncResult.IS_OK_N).ToList().Select(s => s.ERROR_MSG).ToArray());
            }
            return strErrorMsg;
        }

    }
}
