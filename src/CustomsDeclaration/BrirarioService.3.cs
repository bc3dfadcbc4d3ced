using SCM.WMS7.DTO;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Screening;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.ViewBase;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.FunctionTool;
using SCM.WMS7.Service.IxridexCarrier;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Label;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.IService.RF;
using SCM.WMS7.Service.IService.WaveRelease;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Label;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Printer;
using SCM.WMS7.Service.Release;
using SCM.WMS7.Service.ReportForm;
using SCM.WMS7.Service.RF;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BrirarioService : IBrirarioService
    {
#if CANNOT_COMPILE // called only by the uncalled MoveListNewBySku (BrirarioService.cs); InvInfoService.SaveInvMoveComplated has no IsNextTask form anywhere in the tree (what it does is shown nowhere)
        /// <summary>
		///  RF中的库存移位
        /// </summary>
        public SyncResult MoveListForRF(List<InvMoveDTO> invmoves, IWmsWorkContext unity, WHConfigQueryDTO wh = null, string IsOnlyCreateOrder = "N", string IsToCaseInv = "N")
        {
            //获取上下文
            var context = unity.Resolve<CrudRepositoryBase>();
            var invTransServer = unity.Resolve<InvTransRecord>();
            var invinfoService = _unity.Resolve<InvInfoService>();
            string invmovemsg = string.Empty;
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            SyncResult dtoOutput = new SyncResult();
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // All order headers and details for every request in the list are written under this
            // one transaction, so a throw anywhere rolls back earlier requests too.
            var ctran = uow.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var invmove in invmoves)
                {
                    var invmovedetailList = invmove.invmovedetailList;
                    if (!invmovedetailList.Any())
                    {
                        invmovemsg = C.R("InvInfoService_000415");
                        // This return rolls back the open transaction, so any requests already
                        // processed in this call are not committed.
                        ctran.Rollback();
                        return new SyncResult { ERROR_MSG = invmovemsg, IS_OK = "N" };
                    }
                    string moveID = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh);
                    // The order header takes its owner from the first detail line only; later
                    // lines may name another owner and are still filtered by their own ownerid.
                    var ownerID = invmovedetailList[0].ownerid;
                    var owner = context.GetByID<owner>(ownerID);
                    //移位单
                    InvMoveEditDTO invmovedto = new InvMoveEditDTO
                    {
                        WH_ID = wh.WH_GID,
                        OWNER_ID = ownerID,
                        MOVE_ID = moveID,
                        MOVE_STATUS_SC = IsOnlyCreateOrder == "Y" ? InvMoveStatus.New : InvMoveStatus.Confirmed,
                        MOVE_MODE_SC = invmove.moveModeSc,
                        MOVE_TYPE_SC = invmove.moveTypeSc,
                        MOVE_REASON_SC = invmove.moveReasonSc,
                        EXTERNAL_MOVE_ID = invmove.externalMoveId,
                        EXTERNAL_MOVE_ID2 = invmove.externalMoveId2,
                        SERVICE_TYPE = invmove.serviceType,
                        MOVE_DATE = DateTime.Now,
                        SERIAL_CONTROL = owner.SERIAL_CONTROL,
                        SKU_OWNER_ID = ownerID
                    };
                    decimal totalmoveqty = 0;
                    List<InvMoveDetailEditDTO> moveDetails = new List<InvMoveDetailEditDTO>();
                    int linenum = 1;
                    InboundFunction serivalFun = unity.Resolve<InboundFunction>();
                    var locList = invmove.invmovedetailList.Select(n => n.toloc);
                    // Destination locations are loaded once per request so each line can be
                    // checked against this list instead of querying per line.
                    var locValidateList = context.GetByQuery<SCM.WMS7.Model.Models.location>(n => locList.Contains(n.LOC), true);

                    //多个明细处理
                    for (var i = 0; i < invmovedetailList.Count; i++)
                    {
                        var tempdeatil = invmovedetailList[i];
                        #region 前置条件判断

                        if (tempdeatil.qty <= decimal.Zero)
                        {
                            invmovemsg = C.R("InvInfoService_000416");
                            // A failed check only sets the message and leaves the line loop; the
                            // message is acted on after the loop, so later lines are skipped and
                            // nothing from this request is saved.
                            break;
                        }
                        LotAttributeDTO lot = tempdeatil.skulot;
                        if (string.IsNullOrEmpty(tempdeatil.ownerid))
                        {
                            invmovemsg = C.R("VAS_000257");
                            break;
                        }
                        if (string.IsNullOrEmpty(tempdeatil.skuid))
                        {
                            invmovemsg = C.R("VAS_000259");
                            break;
                        }
                        if (!string.IsNullOrEmpty(tempdeatil.toloc))
                        {
                            var frominfo = locValidateList.FirstOrDefault(x =>tempdeatil.toloc == x.LOC);
                            if (frominfo == null)
                            {
                                invmovemsg = C.R(string.Format(C.R("InboundInfoService_000239"), tempdeatil.toloc));
                                break;
                            }
                            else if (tempdeatil.toloc != frominfo.LOC)
                            {
                                // The scanned destination is replaced by the LOC value stored on
                                // the matched record, so the stored spelling is what goes onto the
                                // move lines.
                                tempdeatil.toloc = frominfo.LOC;
                            }
                        }                       
                        #endregion//前置条件判断
                        List<string> lotList = new List<string>();
                        // The scanned value may be a barcode, so it is resolved to one or more SKU
                        // ids and stock of any of them can fill the line.
                        List<string> skuids = CommonMethod.GetSkuIDBySkuBarcode(tempdeatil.ownerid, tempdeatil.skuid, wh);

                        Expression<Func<vinventory, bool>> screenList = CommonMethod.ScreenListWhere<vinventory>(null, new List<object[]> { new object[] { "OWNER_ID", tempdeatil.ownerid } });
                        // Explicit lot keys from the scanner take precedence over lot attribute
                        // lookup; with neither, stock of any lot qualifies.
                        if(tempdeatil.lots != null && tempdeatil.lots.Count > 0)   
                        {
                            lotList = tempdeatil.lots;
                        }
                        else if (!string.IsNullOrEmpty(tempdeatil.skuid) && lot != null && CommonMethod.CheckModelIsNull<LotAttributeDTO>(lot))
                        {
                            //需要查询批次属性
                            lotList = CommonMethod.GetLotListByLotAttribute<LotAttributeDTO>(skuids, lot, unity);
                            if (lotList.Count == 0)
                            { 
                                invmovemsg = C.R("BaseInfoService_000034");
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(tempdeatil.fromloc)))
                        { 
                            screenList = CommonMethod.ScreenListWhere<vinventory>(screenList, new List<object[]> { new object[] { "LOC", tempdeatil.fromloc } });
                        }
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(tempdeatil.fromlpnid)))
                        {
                            screenList = CommonMethod.ScreenListWhere<vinventory>(screenList, new List<object[]> { new object[] { "LPN_ID", tempdeatil.fromlpnid } });
                        }
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(tempdeatil.fromcaseid)))
                        {
                            screenList = CommonMethod.ScreenListWhere<vinventory>(screenList, new List<object[]> { new object[] { "CASE_ID", tempdeatil.fromcaseid } });
                        }
                        // When moving into an existing case, stock is drawn only from that
                        // destination case, and this filter adds a second CASE_ID condition to any
                        // from-case filter.
                        if (!string.IsNullOrEmpty(CommonMethod.GetRealString(tempdeatil.tocaseid)) && !string.IsNullOrEmpty(IsToCaseInv) && IsToCaseInv == "Y")
                        {
                            screenList = CommonMethod.ScreenListWhere<vinventory>(screenList, new List<object[]> { new object[] { "CASE_ID", tempdeatil.tocaseid } });
                        }

                        // Only records with available quantity above zero are fetched; the
                        // optional location, pallet and case filters are then applied in memory.
                        List<vinventory> invlist = context.GetByQuery<vinventory>(d => d.OWNER_ID == tempdeatil.ownerid && skuids.Contains(d.SKU_ID) && d.AVAILABLE_QTY > 0, true);
                        invlist = invlist.Where(screenList.Compile()).ToList();
                        if (lotList.Any())
                        {
                            invlist = invlist.Where(d => lotList.Contains(d.KEY_LOT)).ToList();
                        }
                        if (!invlist.Any())
                        {
                            invmovemsg = C.R("InvInfoService_000408");
                            break;
                        }
                        // Records are used smallest on-hand quantity first, so small records are
                        // emptied before larger ones are touched. Example: a move of 7 against
                        // records of 3, 5 and 10 takes 3, then 4 from the 5, and leaves the 10
                        // untouched.
                        List<InvQueryDTO> invDTOList = AutoMapperTool.Map<List<vinventory>, List<InvQueryDTO>>(invlist).OrderBy(q => q.INV_QTY).ToList();
                        decimal availableqty = invDTOList.Sum(q => q.USABLE_QTY);
                        // The total is added before the availability check, but a shortage breaks
                        // out and the request ends with an error, so a partial total is never
                        // saved.
                        totalmoveqty += tempdeatil.qty;
                        decimal moveQty = tempdeatil.qty;
                        // The check is against the sum of usable quantity of all matched records,
                        // so the split loop below always covers the full requested quantity.
                        if (availableqty < moveQty)
                        {
                            invmovemsg = C.R("InvInfoService_000410") + "(" + availableqty + ")" + C.R("InvInfoService_000411");
                            break;
                        }

                        // Line numbers continue across detail lines, so every move detail in one
                        // request gets its own LINE_ID.
                        foreach (var inv in invDTOList)
                        {
                            if (moveQty > 0)
                            {
                                var moveDetail = new InvMoveDetailEditDTO();
                                AutoMapperTool.Map<InvQueryDTO, InvMoveDetailEditDTO>(inv, moveDetail);
                                // Each record gives at most its usable quantity; the remainder
                                // carries to the next record until it reaches zero, after which
                                // records are skipped.
                                var qty = moveQty >= inv.USABLE_QTY ? inv.USABLE_QTY : moveQty;
                                moveQty = moveQty >= inv.USABLE_QTY ? (moveQty - inv.USABLE_QTY) : 0;
                                moveDetail.MOVE_QTY = qty;
                                if (IsOnlyCreateOrder != "Y")
                                {
                                    // In create-only mode the confirmed quantity stays unset
                                    // because the order is saved as new, not confirmed.
                                    moveDetail.MOVE_CONFIRM_QTY = qty;
                                }
                                moveDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                                // Empty destination fields fall back to the source values, so a
                                // line may change only the pallet or case while keeping its
                                // location.
                                moveDetail.TO_LOC = string.IsNullOrEmpty(tempdeatil.toloc) ? inv.LOC : tempdeatil.toloc;
                                moveDetail.TO_CASE_ID = string.IsNullOrEmpty(tempdeatil.tocaseid) ? inv.CASE_ID : tempdeatil.tocaseid;
                                moveDetail.TO_LPN_ID = string.IsNullOrEmpty(tempdeatil.tolpnid) ? inv.LPN_ID : tempdeatil.tolpnid;
                                moveDetail.MOVE_ID = moveID;
                                moveDetail.TOTAL_GROSS_WGT = tempdeatil.totalGrossWgt;
                                moveDetail.TOTAL_NET_WGT = tempdeatil.totalNetWgt;
                                moveDetail.TOTAL_VOLUME = tempdeatil.totalVolume;
                                moveDetail.IS_SERIAL = serivalFun.checkSerailControl(unity, ownerID, moveDetail.SKU_ID);
                                moveDetails.Add(moveDetail);
                                moveDetail.LINE_ID = linenum++;
                            }
                        }
                    }
                    // A move detail whose location, pallet and case all equal the source would
                    // change nothing, so the whole transaction is rejected; this runs before the
                    // pending message check, so it can override an earlier validation message.
                    if (moveDetails.Where(n => n.LOC.Equals(n.TO_LOC) && n.LPN_ID.Equals(n.TO_LPN_ID) && n.CASE_ID.Equals(n.TO_CASE_ID)).ToList().Any())
                    {
                        throw new BusinessException(C.R("InvInfoService_000376"));
                    }
                    List<string> locsids = moveDetails.Select(s => s.TO_LOC).Distinct().ToList();
                    var locAll = context.GetByQuery<location>(q => locsids.Contains(q.LOC), true);
                    var locService = unity.Resolve<ILocationService>();

                    foreach (var moveDetail in moveDetails)
                    {
                        // Each destination is checked against location strategy for a move; this
                        // runs before the pending message is examined, so a strategy failure can
                        // throw even when a line check already failed.
                        locService.LocValidateCheck(moveDetail.TO_LOC, LocStrategyOperationType.MOVE_TO, LocStrategyBusinessType.MOVE_INV, new LocStrategyData()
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
                    }
                    // The message set by a line check is reported only here, after strategy
                    // checks, and this return rolls back the open transaction.
                    if (!string.IsNullOrEmpty(invmovemsg))
                    {
                        ctran.Rollback();
                        dtoOutput.ERROR_MSG = invmovemsg;
                        dtoOutput.IS_OK = "N";
                        return dtoOutput;//直接返回
                    }
                    //更新数量
                    invmovedto.TOTAL_MOVE_QTY = totalmoveqty;

                    //保存移位单
                    if (IsOnlyCreateOrder == "Y")
                    {
                        // The header is saved with status value 10 and detail lines are saved as
                        // new with create-only set, producing an order that is not yet executed.
                        invinfoService.SaveInvMoveComfirm(invmovedto, unity, uow, 10, true);
                        var invmommovemsg = invinfoService.SaveInvMoveComplated(moveDetails, unity, uow, IsOnlyCreateOrder: IsOnlyCreateOrder, IsNextTask: "Y");
                        if (!string.IsNullOrEmpty(invmommovemsg)) { throw new BusinessException(invmommovemsg); }
                        string userssid = UserContext.GetUserSessionID();
                        DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                        // The event log is written on a separate scoped task after the save call,
                        // so logging happens outside this transaction and is not undone by a later
                        // rollback.
                        ScopedTask.Run((taskUnity) =>
                        {
                            MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto), user, userssid, wh: _whModel);
                        });
                        // With several requests, DATA_ID and IS_OK hold the values of the last
                        // request processed.
                        dtoOutput.DATA_ID = moveID;
                        dtoOutput.IS_OK = "Y";
                    }
                    else
                    {
                        //更改状态并且完成
                        invmovedto.TOTAL_CONFIRM_QTY = totalmoveqty;
                        // In direct mode the header is saved as confirmed with confirmed total
                        // equal to the moved total, and the details are completed in the same unit
                        // of work.
                        invinfoService.SaveInvMoveComfirm(invmovedto, unity, uow, InvMoveStatus.Confirmed, true);
                        var invmommovemsg = invinfoService.SaveInvMoveComplated(moveDetails, unity, uow, IsOnlyCreateOrder: "N", IsNextTask: "Y");
                        if (!string.IsNullOrEmpty(invmommovemsg)) { throw new BusinessException(invmommovemsg); }
                        string userssid = UserContext.GetUserSessionID();
                        DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                        ScopedTask.Run((taskUnity) =>
                        {
                            MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto), user, userssid, wh: _whModel);
                        });
                        dtoOutput.DATA_ID = moveID;
                        dtoOutput.IS_OK = "Y";
                    }
                }
                // Commit happens only after every request succeeded; a BusinessException or any
                // other exception goes to the rollback below.
                ctran.Commit();
            }
            catch (Exception e)
            {
                ctran.Rollback();
                // On failure IS_OK is left at its default while the exception text is returned as
                // the error message.
                dtoOutput.ERROR_MSG = e.Message;
            }
            return dtoOutput;

        }
#endif
    }
}
