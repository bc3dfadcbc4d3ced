/*
 * Moves serial-tracked stock by building an inventory move order from a set of serial numbers, or,
 * when asked, by only re-pointing the serial records. The serials come from an explicit list, a
 * comma-joined string, or every serial on a source pallet or case. They are looked up in
 * inv_serial and then matched to available vinventory rows. The requested quantity is spread over
 * those rows, smallest first, making one move line per row plus one serial detail per matching
 * serial. The header, lines and details are saved in one database transaction, either as a new
 * order or as a confirmed move that also rewrites the serials' location, case and pallet.
 */
using SCM.RoleManage.DTO;
namespace SCM.WMS7.Service
{
    using Quantum.Framework;
    using Quantum.Framework.Infrastructure;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.CommonModels;
    using SCM.Contract.WMS7.IService;
    using SCM.WMS7.DTO;
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Mobile;
    using SCM.WMS7.Service.Inbound;
    using SCM.WMS7.DTO.Query;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Edit;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.Contract.WMS7.IService.Inbound;
    using SCM.WMS7.Service.Mobile.MobileDTO;
    using SCM.WMS7.Model.View;
    using SCM.WMS7.DTO.Mini;
    using SCM.WMS7.Service.Tools;
    using SCM.WMS7.DTO.View;
    using SCM.WMS7.Model.Models.Outbound;
    using System.Data.Common;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.Helper;
    using SyncResult = DTO.Other.SyncResult;
    using SCM.WMS7.Model.Models.RUL;
    using SCM.WMS7.Model.Models.RS;
    using SCM.WMS7.Service.Mobile.WHLoc;
    using Microsoft.EntityFrameworkCore;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.DTO.Other.WareHouse;
    using TorvoroMQ;
    using SCM.MES.Api;
    using SCM.WMS7.DTO.DataSync;
    using MySqlConnector;
    using Quantum.Utilities.CloudMessage.Lib;
    using SCM.WMS7.Model.Models.BaseMessage;

    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Returns a SyncResult whose IS_OK is Y or N, and on success DATA_ID holds the new move
        /// id. IsOnlyCreateOrder = Y leaves the order New without confirmed quantities or serial
        /// updates. IsNoInvOnlyUpdateQR = Y makes a request with no matching available inventory
        /// update the serial records in place instead of failing. One path throws a
        /// BusinessException instead of returning a result.
        /// </summary>
        public SyncResult MoveBySerial(InvSerialMoveListDTO serialDto, WHConfigQueryDTO wh, string IsOnlyCreateOrder = ConstantParm.N, string IsNoInvOnlyUpdateQR = ConstantParm.N)
        {
            var rt = new SyncResult();

            // wh is passed by ref, so the container lookup may replace the caller's warehouse
            // object that is later used for numbering, logging and WH_ID.
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);

            var invRep = unity.Resolve<CrudRepositoryBase>();

            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> uow = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            // There are three ways to supply serials. A non-empty SERIAL_NO_LIST wins. Otherwise a
            // non-empty SERIAL_NO is used as given. Otherwise the serials are gathered from
            // FROM_LPN_ID and/or FROM_CASE_ID.
            if (serialDto.SERIAL_NO_LIST == null || serialDto.SERIAL_NO_LIST.Count <= 0)
            {
                if (string.IsNullOrEmpty(serialDto.SERIAL_NO))
                {
                    var searchparemetersserial = new SearchParameters();
                    if (!string.IsNullOrEmpty(serialDto.FROM_LPN_ID))
                    {
                        searchparemetersserial.QueryModel.Items.Add(new ConditionItem() { Field = "LPN_ID", Method = QueryMethod.EqualTo, Value = serialDto.FROM_LPN_ID });
                    }
                    if (!string.IsNullOrEmpty(serialDto.FROM_CASE_ID))
                    {
                        searchparemetersserial.QueryModel.Items.Add(new ConditionItem() { Field = "CASE_ID", Method = QueryMethod.EqualTo, Value = serialDto.FROM_CASE_ID });
                    }
                    // At least one source pallet or case is required. When both are set, both
                    // conditions apply.
                    if (string.IsNullOrEmpty(serialDto.FROM_LPN_ID) && string.IsNullOrEmpty(serialDto.FROM_CASE_ID))
                    {
                        return new SyncResult { IS_OK = ConstantParm.N, ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000417") };
                    }
                    var allserials = uow.DataContext.inv_serial.Where(searchparemetersserial.QueryModel).Select(x => x.SERIAL_NO).ToList();
                    if (allserials == null || allserials.Count <= 0)
                    {
                        return new SyncResult { IS_OK = ConstantParm.N, ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000418") };
                    }
                    // The gathered serials are stored comma-joined, the same shape that the
                    // no-inventory branch later splits back apart.
                    serialDto.SERIAL_NO = string.Join(",", allserials);
                }
            }
            else
            {
                // Clears SERIAL_NO so the string does not add a condition beside the list. Blank
                // entries are dropped, and the move quantity becomes the count of what remains.
                // For example, ["A","","B"] gives MOVE_QTY 2.
                serialDto.SERIAL_NO = "";
                serialDto.SERIAL_NO_LIST = serialDto.SERIAL_NO_LIST.Where(s => !string.IsNullOrEmpty(s)).ToList();
                if (serialDto.SERIAL_NO_LIST == null || serialDto.SERIAL_NO_LIST.Count <= 0)
                {
                    return new SyncResult { IS_OK = ConstantParm.N, ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000419") };
                }
                serialDto.MOVE_QTY = serialDto.SERIAL_NO_LIST.Count;
            }
            if (!string.IsNullOrEmpty(serialDto.LOC))
            {
                try
                {
                    // Converts the entered location to its stored form. Any conversion error is
                    // returned as a failed result, not thrown.
                    serialDto.LOC = CommonMethod.CoventLoc2DbValue(serialDto.LOC, unity);
                }
                catch (Exception ex)
                {
                    return new SyncResult { IS_OK = ConstantParm.N, ERROR_MSG = ex.Message };
                }
            }

            var searchserialdto = new SearchParameters();
            // Fills search conditions for inv_serial from the DTO's fields, grouped by OR_GROUP.
            // The explicit list is then added as a ContainedIn condition on SERIAL_NO.
            SCM.WMS7.Service.Common.CommonMethod.GetSqlWhereByModel<InvSerialMoveListDTO, inv_serial>(searchserialdto, serialDto, serialDto.OR_GROUP);
            if (serialDto.SERIAL_NO_LIST != null && serialDto.SERIAL_NO_LIST.Count > 0)
            {
                searchserialdto.QueryModel.Items.Add(new ConditionItem() { Field = "SERIAL_NO", Method = QueryMethod.ContainedIn, Value = serialDto.SERIAL_NO_LIST.ToArray() });
            }
            var serials = uow.DataContext.inv_serial.Where(searchserialdto.QueryModel).ToList();
            // These overwrites happen after the serial query has already run. They only make the
            // inventory query below filter on the source pallet and location.
            if (!string.IsNullOrEmpty(serialDto.FROM_LPN_ID))
            {
                serialDto.LPN_ID = serialDto.FROM_LPN_ID;
            }
            if (!string.IsNullOrEmpty(serialDto.FROM_LOC))
            {
                serialDto.LOC = serialDto.FROM_LOC;
            }
            var searchDTO = new SearchParameters();
            SCM.WMS7.Service.Common.CommonMethod.GetSqlWhereByModel<InvSerialMoveListDTO, vinventory>(searchDTO, serialDto);
            // Each field is restricted separately to the values seen on the loaded serials. A row
            // qualifies when each of its values appears somewhere among them, even if no single
            // serial has that exact combination. The per-line serial match in the allocation loop
            // is exact.
            if (serials != null && serials.Count > 0)
            {
                var skuids = serials.Select(s => s.SKU_ID).Distinct().ToArray();
                var ownerids = serials.Select(s => s.OWNER_ID).Distinct().ToArray();
                var locs = serials.Select(s => s.LOC).Distinct().ToArray();
                var lpns = serials.Select(s => s.LPN_ID).Distinct().ToArray();
                searchDTO.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.ContainedIn,
                    Value = ownerids
                });
                searchDTO.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SKU_ID",
                    Method = QueryMethod.ContainedIn,
                    Value = skuids
                });
                searchDTO.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOC",
                    Method = QueryMethod.ContainedIn,
                    Value = locs
                });
                searchDTO.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LPN_ID",
                    Method = QueryMethod.ContainedIn,
                    Value = lpns
                });
            }
            var tes = searchDTO.QueryModel.Items.FirstOrDefault(s => s.Field == "CASE_ID");
            //工具包条件查询会存在这种情况
            searchDTO.QueryModel.Items.Remove(tes);
            // From here on the inventory query has no case condition. It keeps only rows with
            // AVAILABLE_QTY above zero.
            var vaildinvs = uow.DataContext.vinventory.Where(searchDTO.QueryModel).Where((w) => w.AVAILABLE_QTY > 0).ToList();

            // Ascending INV_QTY means the allocation loop drains the smallest stock rows first.
            var invs = Mapper.Map<List<vinventory>, List<InvQueryDTO>>(vaildinvs).OrderBy(q => q.INV_QTY).ToList();
            // With no usable inventory the method either fails, or, in QR-only mode, edits the
            // serial records directly. That path creates no move order and leaves DATA_ID unset.
            if (!invs.Any())
            {
                if (IsNoInvOnlyUpdateQR == ConstantParm.Y)
                {
                    List<string> serialNoList = new List<string>();
                    if (serialDto.SERIAL_NO_LIST != null && serialDto.SERIAL_NO_LIST.Count > 0)
                    {
                        serialNoList = serialDto.SERIAL_NO_LIST;
                    }
                    else
                    {
                        // Splitting with RemoveEmptyEntries ignores stray commas, so "A,,B" yields
                        // A and B.
                        var strs = serialDto.SERIAL_NO.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        serialNoList.AddRange(strs);
                    }
                    var ssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                    var loginuser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                    var serialsnew = invRep.GetByQuery<Model.Models.inv_serial>(x => serialNoList.Contains(x.SERIAL_NO), true);

                    using (var serialTran = uow.DataContext.Database.BeginTransaction())
                    {

                        try
                        {
                            foreach (var item in serialsnew)
                            {
                                // Each destination field is applied only when supplied. A case id
                                // is written to both CASE_ID and CARTON_NUMBER.
                                if (!string.IsNullOrEmpty(serialDto.TO_LOC))
                                {
                                    item.LOC = serialDto.TO_LOC;
                                }
                                if (!string.IsNullOrEmpty(serialDto.TO_CASE_ID))
                                {
                                    item.CASE_ID = serialDto.TO_CASE_ID;
                                    item.CARTON_NUMBER = serialDto.TO_CASE_ID;
                                }
                                if (!string.IsNullOrEmpty(serialDto.TO_LPN_ID))
                                {
                                    item.LPN_ID = serialDto.TO_LPN_ID;
                                }
                                item.UPDATED_BY = loginuser.UserID;
                                item.UPDATED_DATE = DateTime.Now;
                                invRep.Update(item);
                            }
                            // The unit of work is saved before the explicit transaction commits.
                            // Any exception rolls the transaction back and is returned as the
                            // error message.
                            uow.Commit(true);
                            serialTran.Commit();
                            // The event log write is queued as a scoped task after both commits,
                            // with the request DTO serialized as JSON.
                            ScopedTask.Run(taskUnity =>
                            {
                                SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", Quantum.FrameWorkCore.WebUI.C.R("库存序列号编辑"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(serialDto), loginuser, ssid, null, null, null, null, wh);
                            });
                            rt.IS_OK = ConstantParm.Y;
                            rt.ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000421");
                            return rt;
                        }
                        catch (Exception ex)
                        {
                            serialTran.Rollback();
                            rt.IS_OK = ConstantParm.N;
                            rt.ERROR_MSG = ex.Message;
                            return rt;
                        }
                    }
                }
                return new SyncResult { IS_OK = ConstantParm.N, ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000408") };
            }
            // On the list path this is always at least 1, because an empty list already returned.
            // Otherwise MOVE_QTY comes from the caller as given.
            if (serialDto.MOVE_QTY <= 0)
            {
                return new SyncResult { IS_OK = ConstantParm.N, ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000409") };
            }
            decimal moveQty = serialDto.MOVE_QTY;
            //将同批次放一起
            if (string.IsNullOrEmpty(serialDto.FROM_LPN_ID))
            {
                decimal canMoveQtysumbat = decimal.Zero;
                List<string> strssccList = serials.Where(q => !string.IsNullOrEmpty(q.LOT_ATTR13)).Select(s => s.LOT_ATTR13).Distinct().ToList();
                List<DateTime?> produedList = serials.Where(q => q.PRODUCE_DATE != null && q.PRODUCE_DATE != DateTime.MinValue).Select(s => s.PRODUCE_DATE).Distinct().ToList();
                List<string> extList = serials.Where(q => !string.IsNullOrEmpty(q.EXTERNAL_LOT)).Select(s => s.EXTERNAL_LOT).Distinct().ToList();
                var batmoveinvs = invs.Where(s => strssccList.Contains(s.LOT_ATTR13) && produedList.Contains(s.PRODUCE_DATE) && extList.Contains(s.EXTERNAL_LOT)).ToList();
                canMoveQtysumbat = batmoveinvs.Sum(q => q.USABLE_QTY);
                if (batmoveinvs.IsEmpty() || canMoveQtysumbat < moveQty)
                {
                    invs = invs.Where(s => produedList.Contains(s.PRODUCE_DATE) && extList.Contains(s.EXTERNAL_LOT)).ToList();
                }
                else {
                    invs = batmoveinvs;
                }
            }
            decimal canMoveQty = invs.Sum(q => q.USABLE_QTY);
            // Compares against USABLE_QTY, not the AVAILABLE_QTY used in the query filter. The
            // shortfall message includes the usable total found.
            if (canMoveQty < moveQty)
            {
                return new SyncResult { IS_OK = ConstantParm.N, ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R($"QR数据和库存信息不匹配,库存数量({canMoveQty})不足，不能移动") };
            }
            string moveId = "";
            // The move id comes from the INV_MOVE number sequence, scoped to the warehouse when
            // one is present.
            if (wh == null)
            {
                moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE");
            }
            else
            {
                moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh);
            }
            // Owner and its SERIAL_CONTROL flag are taken from the first, smallest inventory row.
            // The header assumes all lines share that owner.
            var ownerid = invs[0].OWNER_ID;
            var owner = invRep.GetByID<SCM.WMS7.Model.Models.owner>(new object[] { ownerid });
            // Create-only requests start as New. Otherwise the header is saved already Confirmed.
            var invmovedto = new InvMoveEditDTO
            {
                WH_ID = wh.WH_GID,
                OWNER_ID = ownerid,
                MOVE_ID = moveId,
                MOVE_STATUS_SC = IsOnlyCreateOrder == ConstantParm.Y ? InvMoveStatus.New : InvMoveStatus.Confirmed,
                MOVE_MODE_SC = InvMoveMode.RFMove,
                MOVE_TYPE_SC = InvMoveType.Normal,
                MOVE_REASON_SC = InvMoveReason.Optimize,
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owner.SERIAL_CONTROL,
                SKU_OWNER_ID = ownerid,
            };
            AutoFillModelData(invmovedto, true);
            var listmovedetaildto = new List<InvMoveDetailEditDTO>();
            var serialdetailsmove = new List<inv_move_serial_detail>();
            unity.Resolve<InboundFunction>();
            int lineid = 1;

            foreach (var invDTO in invs)
            {
                if (moveQty > 0)
                {
                    var tempInv = new InvMoveDetailEditDTO();
                    Mapper.Map(invDTO, tempInv);

                    decimal tmpmoveQty = moveQty >= invDTO.USABLE_QTY ? invDTO.USABLE_QTY : moveQty;
                    moveQty = moveQty >= invDTO.USABLE_QTY ? moveQty - invDTO.USABLE_QTY : decimal.Zero;
                    tempInv.MOVE_QTY = tmpmoveQty;

                    // Confirmed quantities are filled only for moves that are confirmed
                    // immediately. Create-only lines keep MOVE_CONFIRM_QTY at its mapped value.
                    if (IsOnlyCreateOrder != ConstantParm.Y)
                    {
                        tempInv.MOVE_CONFIRM_QTY = tmpmoveQty;
                    }
                    // Any destination not supplied defaults to the row's current location, case or
                    // pallet. A line may therefore end up with no change at all.
                    tempInv.TO_LOC = string.IsNullOrEmpty(serialDto.TO_LOC) ? invDTO.LOC : serialDto.TO_LOC;
                    tempInv.TO_CASE_ID = string.IsNullOrEmpty(serialDto.TO_CASE_ID) ? invDTO.CASE_ID : serialDto.TO_CASE_ID;
                    tempInv.TO_LPN_ID = string.IsNullOrEmpty(serialDto.TO_LPN_ID) ? invDTO.LPN_ID : serialDto.TO_LPN_ID;
                    tempInv.MOVE_ID = moveId;
                    tempInv.IS_SERIAL = ConstantParm.Y;
                    // Serials are matched to a row on owner, SKU, location and pallet, but not
                    // case. A serial can be detailed under more than one row if rows differ only
                    // by case.
                    var scanserials = serials.Where(w => w.OWNER_ID == invDTO.OWNER_ID && w.SKU_ID == invDTO.SKU_ID && w.LOC == invDTO.LOC && w.LPN_ID == invDTO.LPN_ID).ToList();
                    tempInv.SERIAL_QTY = scanserials.Count;

                    // When serials were listed explicitly, a line's quantity is the number of its
                    // serials that sit on that owner/SKU/location/pallet. The remaining quantity
                    // is then the number of listed serials not yet given a line.
                    if (serialDto.SERIAL_NO_LIST != null && serialDto.SERIAL_NO_LIST.Count > 0)
                    {
                        tempInv.MOVE_QTY = scanserials.Count;
                        tempInv.MOVE_CONFIRM_QTY = scanserials.Count;
                        // This is computed before the inner loop adds this row's details. For
                        // example, with 5 listed serials and 2 on the first row, the remainder is
                        // 5 - 0 - 2 = 3.
                        moveQty = serialDto.MOVE_QTY - serialdetailsmove.Count - scanserials.Count;
                    }

                    listmovedetaildto.Add(tempInv);
                    // LINE_ID is assigned after the line is added to the list. Numbering runs 1,
                    // 2, 3 only over rows that actually produced a line.
                    tempInv.LINE_ID = lineid;
                    lineid = lineid + 1;
                    foreach (var fromserial in scanserials)
                    {
                        // Each detail takes its source location and SKU from the serial itself.
                        // Its source case and pallet, destination and LOT come from the move line.
                        var serail_detail = new SCM.WMS7.Model.Models.inv_move_serial_detail
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            LINE_ID = tempInv.LINE_ID,
                            CASE_ID = tempInv.CASE_ID,
                            LPN_ID = tempInv.LPN_ID,
                            LOC = fromserial.LOC,
                            SKU_ID = fromserial.SKU_ID,
                            OWNER_ID = fromserial.OWNER_ID,
                            SKU_NAME = fromserial.SKU_NAME,
                            MOVE_ID = moveId,
                            SERIAL_NO = fromserial.SERIAL_NO,
                            TO_LOC = tempInv.TO_LOC,
                            TO_CASE_ID = tempInv.TO_CASE_ID,
                            TO_LPN_ID = tempInv.TO_LPN_ID,
                            LOT = tempInv.LOT
                        };
                        AutoFillModelData(serail_detail, true);
                        serialdetailsmove.Add(serail_detail);
                    }
                }
            }
            var uowObj = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // Refuses the order when no line changes location, pallet or case.
            if (!listmovedetaildto.Where(n => !string.Equals(n.LOC, n.TO_LOC) || !string.Equals(n.LPN_ID, n.TO_LPN_ID) || !string.Equals(n.CASE_ID, n.TO_CASE_ID)).ToList().Any())
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000376"));
            }

            var locsids = listmovedetaildto.Select(s => s.TO_LOC).Distinct().ToList();
            var locsexist = invRep.GetByQuery<SCM.WMS7.Model.Models.location>(q => locsids.Contains(q.LOC), true);

            var locservice = _unity.Resolve<ILocationService>();
            // Each line's destination is checked as a move-in for a task, using its quantity,
            // pallet, case, SKU, owner, key lot and move id. All checks run before any transaction
            // is opened.
            foreach (var item in listmovedetaildto)
            {
                locservice.LocValidateCheck(item.TO_LOC, LocStrategyOperationType.MoveInInventory, LocStrategyBusinessType.Task, new LocStrategyData()
                {
                    Qty = item.MOVE_QTY,
                    LpnId = item.TO_LPN_ID,
                    CaseId = item.TO_CASE_ID,
                    SkuId = item.SKU_ID,
                    OwnerId = item.OWNER_ID,
                    Loc = item.TO_LOC,
                    KeyLot = item.KEY_LOT,
                    OrderId = item.MOVE_ID
                });
            }
            // The details, header, lines and serial changes below share this one transaction.
            // Every write in it goes through uowObj, so a failure rolls them back together.
            var tran = uowObj.DataContext.Database.BeginTransaction();
            try
            {
                string userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                DTO_LOGIN_USER_INFO user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                if (serialdetailsmove.Any())
                {
                    uowObj.DataContext.inv_move_serial_detail.AddRange(serialdetailsmove);
                }
                // Create-only saves the header with the Create action and the lines with the
                // caller's flag. The serial records keep their current location, case and pallet.
                if (IsOnlyCreateOrder == ConstantParm.Y)
                {
                    //移动确认
                    SaveInvMoveComfirm(invmovedto, unity, uowObj, InvMoveActionCode.Create);
                    SaveInvMoveComplated(listmovedetaildto, unity, uowObj, IsOnlyCreateOrder, IsSaveSerial: ConstantParm.N);

                    ScopedTask.Run(taskUnity =>
                    {
                        SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", Quantum.FrameWorkCore.WebUI.C.R("库存移动新建"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(invmovedto), user, userssid, null, null, null, null, wh);
                    });
                }
                else
                {
                    // The header's confirmed total is the sum of line confirmations, which matches
                    // the moved quantity after allocation.
                    invmovedto.TOTAL_CONFIRM_QTY = listmovedetaildto.Sum(s => s.MOVE_CONFIRM_QTY);
                    SaveInvMoveComfirm(invmovedto, unity, uowObj, InvMoveStatus.Confirmed);
                    SaveInvMoveComplated(listmovedetaildto, unity, uowObj, IsOnlyCreateOrder: ConstantParm.N, IsSaveSerial: ConstantParm.N);
                    // Every serial loaded by the earlier serial query is rewritten, using only the
                    // destination fields that were supplied. A case id again also sets
                    // CARTON_NUMBER.
                    foreach (var serial in serials)
                    {
                        if (!string.IsNullOrEmpty(serialDto.TO_LOC))
                        {
                            serial.LOC = serialDto.TO_LOC;
                        }
                        if (!string.IsNullOrEmpty(serialDto.TO_CASE_ID))
                        {
                            serial.CASE_ID = serialDto.TO_CASE_ID;
                            serial.CARTON_NUMBER = serialDto.TO_CASE_ID;
                        }
                        if (!string.IsNullOrEmpty(serialDto.TO_LPN_ID))
                        {
                            serial.LPN_ID = serialDto.TO_LPN_ID;
                        }
                        invRep.Update(serial);
                    }
                    ScopedTask.Run(taskUnity =>
                    {
                        SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", Quantum.FrameWorkCore.WebUI.C.R("库存移动新建"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(invmovedto), user, userssid, null, null, null, null, wh);
                    });
                }
                // IS_OK is set to Y before the commits. If either commit throws, the catch resets
                // it to N with the exception message.
                rt.DATA_ID = moveId;
                rt.IS_OK = ConstantParm.Y;
                // The unit of work saves first and then the transaction commits. This is the same
                // order as the QR-only branch.
                uowObj.Commit(true);
                tran.Commit();
                rt.ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000421");
            }
            catch (Exception ex)
            {
                // Rolls back details, header, lines and serial updates together. The failure is
                // reported through the result instead of being rethrown.
                tran.Rollback();
                rt.IS_OK = ConstantParm.N;
                rt.ERROR_MSG = ex.Message;
            }
            return rt;
        }

    }
}
