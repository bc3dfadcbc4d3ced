/*
 * MoveForRF moves a quantity of stock from the given inventory rows to a target location, case and
 * LPN by building, saving, allocating and normally confirming one inventory move order. It first
 * checks the input and work-order occupancy, recomputes usable quantity through InvFunction and
 * converts the target location. It then spreads the requested quantity over the rows in list order
 * to make detail lines, checks each target location and saves the header, serial details and
 * lines. Any failure after saving deletes the move order and throws a BusinessException. The
 * method also reads the instance's moveOptions, InvMovePickAdditionalProcessor and pubunity.
 */
using Autofac;
using Dapper;
using List.Framework.ExtLinq;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.CaseFirst;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Const;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DTO.Edit;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Order;
using SCM.WMS7.DTO.Mobile.ReqDto;
using SCM.WMS7.DTO.Mobile.RspDto;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WorkBench.ReqDTO;
using SCM.WMS7.DTO.WorkBench.RspDTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Mobile;
using SCM.WMS7.Service.Common.ORM;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Extend;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Service.QueryCore;
using SCM.WMS7.Service.QueryCore.Model.Request;
using SCM.WMS7.Service.QueryCore.PageQuery.Inventory;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 应用层：库存委托接口,一般不直接操作数据层
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// qty is the total to move across all rows, not per row. isConfirm "Y" also confirms the
        /// order after allocation. options overrides the mode, type and reason codes, which default
        /// to "RFMove", "Normal" and "Optimize". On success the method returns IS_OK "Y" with
        /// DATA_ID set to the new move id.
        /// </summary>
        public SyncResult MoveForRF(List<InvQueryDTO> list, string whgid, decimal qty, string toloc, string tocaseid, string tolpnid
             , WHConfigQueryDTO wh = null, InvMoveUDfEditDTO moveUdf = null, string isConfirm = "Y", InvMoveEditDTO moveDto = null, InvMoveOptions options = null)
        {
            // An empty list is rejected before any container or repository is resolved.
            if (!list.Any())
            {
                throw new BusinessException(C.R("InvInfoService_000408"));
            }
            if (qty <= 0)
            {
                throw new BusinessException(C.R("InvInfoService_000409"));
            }
            //------------移库流程拣货验证判断存储是否被工单占用
            var unity = UnityTool.GetUnityContainer(ref wh);
            CjbMoveStockupOccupancyCheck(unity, list);

            var ownerId = list[0].OWNER_ID;
            var inf = unity.Resolve<InvFunction>();
            // Rows whose USABLE_QTY is not positive after this call are dropped next, so every
            // later check uses the quantity this call leaves.
            inf.ProcessStockupVinventory(list, ownerId, ProcessStockupFunctionEnum.EditIp.ToString(), unity, "USABLE_QTY");
            list = list.Where(n => n.USABLE_QTY > 0).ToList();
            if (!list.Any())
            {
                throw new BusinessException(C.R("InvInfoService_000408"));
            }
            var repos = unity.Resolve<CrudRepositoryBase>();
            var msg = string.Empty;
            if (!string.IsNullOrEmpty(toloc))
            {
                try
                {
                    // A conversion failure is rethrown as a BusinessException with the same
                    // message.
                    toloc = CommonMethod.CoventLoc2DbValue(toloc, unity);
                }
                catch (Exception e)
                {
                    throw new BusinessException(e.Message);
                }
            }

            // When setting SYS-10189 is on, the target LPN must not already hold inventory. isInit
            // then enables the pallet-position handoff after the move.
            var isSortPlatform = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189");

            var isInit = false;
            if (isSortPlatform)
            {
                var toLpn = repos.GetByID<lpn>(tolpnid);
                if (toLpn != null && toLpn.INV_QTY > 0)
                {
                    throw new BusinessException(C.R("InvMoveOrderService_00008"));
                }

                isInit = true;
            }


            // Example: rows with usable 3 and 5 give 8, so a qty of 10 fails and the message shows
            // (8).
            var avaqty = list.Sum(q => q.USABLE_QTY);
            if (avaqty < qty)
            {
                throw new BusinessException(C.R("InvInfoService_000410") + "(" + avaqty + ")" + C.R("InvInfoService_000411"));
            }

            var orderID = "";
            if (wh == null)
            {
                orderID = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE");
            }
            else
            {
                // When a warehouse config is known, the number sequence is scoped by its WH_GID.
                orderID = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh.WH_GID);
            }
            var owneritem = repos.GetByID<owner>(ownerId);

            var invmovedto = new InvMoveEditDTO()
            {
                WH_ID = whgid,
                OWNER_ID = ownerId,
                MOVE_ID = orderID,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_MODE_SC = options?.MoveModeSC ?? "RFMove",
                MOVE_TYPE_SC = options?.MoveTypeSC ?? "Normal",
                MOVE_REASON_SC = options?.MoveReasonSC ?? "Optimize",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owneritem.SERIAL_CONTROL,
                SKU_OWNER_ID = owneritem.SKU_OWNER_ID
            };

            // These overrides are applied after the defaults above are set, with moveDto first and
            // then moveUdf.
            if (moveDto != null)
            {
                invmovedto.Extend(moveDto);
            }
            if (moveUdf != null)
            {
                invmovedto.Extend(moveUdf);
            }

            this.AutoFillModelData(invmovedto, true);
            var list2 = new List<InvMoveDetailEditDTO>();
            var inb = unity.Resolve<InboundFunction>();
            var lineid = 1;
            // Rows are consumed greedily in list order. With qty 10 and usable 3, 5, 4, the lines
            // get 3, then 5, then 2. qty then reaches 0 and no further lines are made.
            foreach (var item in list)
            {
                if (qty > 0)
                {
                    var detail = new InvMoveDetailEditDTO();
                    WmsAutoMapper.Mapper.Map(item, detail);

                    var pickQty = qty >= item.USABLE_QTY ? item.USABLE_QTY : qty;
                    qty = qty >= item.USABLE_QTY ? qty - item.USABLE_QTY : 0;

                    detail.MOVE_QTY = pickQty;
                    detail.TO_LOC = toloc;


                    detail.TO_CASE_ID = string.IsNullOrEmpty(tocaseid) ? item.CASE_ID : tocaseid;

                    // This uses the instance field moveOptions, not the options parameter.
                    if (this.moveOptions != null && this.moveOptions.IsClearToCaseId)
                    {
                        detail.TO_CASE_ID = "N/A";
                    }

                    detail.TO_LPN_ID = string.IsNullOrEmpty(tolpnid) ? item.LPN_ID : tolpnid;
                    detail.MOVE_ID = orderID;
                    detail.IS_SERIAL = inb.checkSerailControl(unity, detail.OWNER_ID, detail.SKU_ID);

                    list2.Add(detail);

                    // LINE_ID counts only the lines actually added, starting at 1.
                    detail.LINE_ID = (decimal)lineid++;
                }
            }

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var owner_work_setting = CacheMethod.GetSetting("SYS-ZC-00008", list.FirstOrDefault()?.OWNER_ID, unity);
            // A missing setting counts as on. Unless SYS-ZC-00008 is "N" for the owner, any line
            // whose location, LPN and case all equal its targets is rejected.
            if (owner_work_setting == null || owner_work_setting.VALUE != "N")
            {
                if (list2.Where(n => n.LOC.Equals(n.TO_LOC) && n.LPN_ID.Equals(n.TO_LPN_ID) && n.CASE_ID.Equals(n.TO_CASE_ID)).ToList().Any())
                {
                    throw new BusinessException(C.R("InvInfoService_000376"));
                }
            }

            var locsids = list2.Select(s => s.TO_LOC).Distinct().ToList();
            // The result is not used. The query loads tracked location entities for all target
            // locations before the per-line checks below.
            repos.GetByQuery<location>(q => locsids.Contains(q.LOC), asNoTracking: false);//预加载，

            ILocationService locationService = unity.Resolve<ILocationService>();

            foreach (var detail in list2)
            {
                locationService.LocValidateCheck(detail.TO_LOC, LocStrategyOperationType.modifyLoc, LocStrategyBusinessType.INV_MOVE, new LocStrategyData()
                {
                    Qty = detail.MOVE_QTY,
                    LpnId = detail.TO_LPN_ID,
                    CaseId = detail.TO_CASE_ID,
                    SkuId = detail.SKU_ID,
                    OwnerId = detail.OWNER_ID,
                    Loc = detail.TO_LOC,
                    KeyLot = detail.KEY_LOT,
                    OrderId = detail.MOVE_ID
                }, null);
            }
            // The header is saved first, then the serial details, then the lines. Messages from
            // failed line saves are appended to msg.
            msg = SaveInvMove(invmovedto, wh);

            SaveInvMoveSerialDetal(list2, unity, uow);

            foreach (var item in SaveInvMoveInfo("", list2, null, "N", wh))
            {
                msg += item.IS_OK.Equals("Y") ? "" : item.ERROR_MSG;
            }

            if (!string.IsNullOrEmpty(msg))
            {
                // The move id is split on commas, and each piece becomes one argument array. A
                // delete failure is only logged, so the save errors are what the caller sees.
                if (!string.IsNullOrWhiteSpace(invmovedto.MOVE_ID))
                {
                    var delArgs = invmovedto.MOVE_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new object[] { s }).ToList();
                    try
                    {
                        DeleteInvMove(delArgs, wh);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                    }
                }

                throw new BusinessException(msg);
            }

            try
            {
                //分配
                var aloRets = Allocate(orderID, wh);
                // Confirmation results are appended to the allocation results. Errors from every
                // entry with IS_OK "N" are joined with ";".
                if (isConfirm == "Y")//默认移库会完结
                {
                    aloRets.AddRange(Confirm(orderID, wh));
                }

                msg += string.Join(";", aloRets.Where(w => w.IS_OK == "N").Select(s => s.ERROR_MSG).ToArray());
                if (!string.IsNullOrEmpty(msg))
                {
                    if (!string.IsNullOrWhiteSpace(invmovedto.MOVE_ID))
                    {
                        try
                        {
                            var delArgs = invmovedto.MOVE_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new object[] { s }).ToList();

                            // The move entity is reloaded before deletion so the context reflects
                            // the state after allocation and confirmation.
                            var founded = repos.GetByID<inv_move>(invmovedto.MOVE_ID);
                            repos.Reload(founded);
                            DeleteInvMove(delArgs, wh);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                        }
                    }

                    throw new BusinessException(msg);
                }

                // The optional processor receives the tracked pick-detail rows of this move. Its
                // changes are committed through a unit of work resolved from pubunity.
                if (this.InvMovePickAdditionalProcessor != null)
                {
                    var uowLink = pubunity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
                    var dtl = unity.Resolve<CrudRepositoryBase>().GetByQuery<inv_move_pick_detail>(n => n.MOVE_ID == invmovedto.MOVE_ID, asNoTracking: false).ToList();
                    this.InvMovePickAdditionalProcessor.Exceute(dtl);
                    uowLink.Commit();
                }

                // The source LPN is taken from the first remaining inventory row.
                var lpnid = list.FirstOrDefault().LPN_ID;
                //------------配置了分拣平台 移库完成后如果原来的LPN上没有库存 则把pallet——position的值清空
                if (isInit && !string.IsNullOrEmpty(tolpnid))
                {
                    var lpn1 = repos.GetByID<lpn>(lpnid);
                    if (lpn1 != null)
                    {
                        // The source LPN is reloaded so INV_QTY reflects the completed move before
                        // the emptiness check.
                        repos.Reload(lpn1);
                    }
                    if (isInit)
                    {
                        var toLpn2 = repos.GetByID<lpn>(tolpnid);
                        if (toLpn2 != null && lpn1 != null)
                        {
                            toLpn2.PALLET_POSITION = lpn1.PALLET_POSITION;
                            repos.Update(toLpn2);
                        }
                    }

                    if (lpn1 != null && lpn1.INV_QTY <= 0)
                    {
                        lpn1.PALLET_POSITION = string.Empty;
                        repos.Update(lpn1);
                    }

                    // The pallet-position updates are committed through the unit of work resolved
                    // at the start.
                    uow.Commit(true);
                }

            }
            catch (Exception ex)
            {
                // Any exception from allocation onward, including the BusinessException thrown
                // just above, leads to another attempt to delete the move order. The exception is
                // then rethrown as a BusinessException carrying only its message.
                if (!string.IsNullOrWhiteSpace(invmovedto.MOVE_ID))
                {
                    try
                    {
                        var delArgs = invmovedto.MOVE_ID.Split(',', StringSplitOptions.RemoveEmptyEntries)
                             .Select(s => new object[] { s }).ToList();
                        DeleteInvMove(delArgs, wh);
                    }
                    catch (Exception eM)
                    {
                        LogEx.LogError(eM);
                    }
                }

                throw new BusinessException(ex.Message);
            }
            // DATA_ID carries the generated move id so the caller can refer to the order.
            return new SyncResult { IS_OK = "Y", DATA_ID = orderID };
        }

    }
}
