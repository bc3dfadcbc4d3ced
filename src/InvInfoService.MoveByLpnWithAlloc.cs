/*
 * Creates an inventory move order from a list of stock rows by spreading a requested quantity over
 * them, then saves, allocates and confirms that move in one call. Input, target location and
 * usable stock are checked first, then a header and numbered detail lines are built and each
 * target location is validated. The header, serial details and lines are then saved. A save error
 * deletes the move by its ID and is thrown, while an allocate or confirm error deletes it and is
 * returned in the SyncResult.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Common.Utility;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using RoleManage = SCM.RoleManage;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存信息服务
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// On success returns IS_OK "Y" with the move ID in DATA_ID. Empty input or a non-positive
        /// qty returns only ERROR_MSG. Duplicate lines and save errors leave as BusinessException.
        /// </summary>
        public SyncResult MoveByLPNWithAlloc(List<InvQueryDTO> list, string whgid, decimal qty, string toloc, string tocaseid, string tolpnid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            if (!list.Any())
            {
                return new SyncResult() { ERROR_MSG = C.R("InvInfoService_000408") };
            }
            if (qty <= 0)
            {
                return new SyncResult() { ERROR_MSG = C.R("InvInfoService_000409") };
            }

            // wh is passed by ref, so this call can change it, and later numbering, saves,
            // allocation and deletion all read the resulting value.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            var unitser = unity.Resolve<CrudRepositoryBase>();
            string errMsg = string.Empty;
            if (!string.IsNullOrEmpty(toloc))
            {
                try
                {
                    // A conversion failure returns IS_OK "N" with the exception text before
                    // anything has been created.
                    toloc = CommonMethod.CoventLoc2DbValue(toloc, unity);
                }
                catch (Exception ex)
                {
                    return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
                }
            }

            // Checks against the total usable quantity of all rows together; for example, rows
            // with 5 and 3 usable allow a qty of up to 8.
            decimal qtyUsable = list.Sum(q => q.USABLE_QTY);
            if (qtyUsable < qty)
            {
                return new SyncResult()
                {
                    ERROR_MSG = C.R("InvInfoService_000410") + "(" + qtyUsable.ToString() + ")" + C.R("InvInfoService_000411")
                };
            }

            string moveId = "";
            if (wh == null)
            {
                moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE");
            }
            else
            {
                moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh.WH_GID);
            }

            // Only the first row's owner is read; its SERIAL_CONTROL and ID apply to the whole
            // move header.
            var ownerId = list[0].OWNER_ID;
            var owner = unitser.GetByID<SCM.WMS7.Model.Models.owner>(ownerId);
            //保存移动单主表
            var invMoveModelDto = new InvMoveEditDTO()
            {
                WH_ID = whgid,
                OWNER_ID = ownerId,
                MOVE_ID = moveId,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owner.SERIAL_CONTROL,
                SKU_OWNER_ID = ownerId
            };

            this.AutoFillModelData(invMoveModelDto);

            //保存移动单从表
            List<InvMoveDetailEditDTO> invMoveList = new List<InvMoveDetailEditDTO>();
            var fun = unity.Resolve<InboundFunction>();
            int i = 1;
            foreach (var invQueryModel in list)
            {
                // Stops once the requested quantity is used up, so later rows get no line.
                if (qty <= 0)
                {
                    break;
                }
                var invMoveModel = new InvMoveDetailEditDTO(); //移动单
                WmsAutoMapper.Mapper.Map(invQueryModel, invMoveModel);
                // Each row in list order gives the smaller of its usable quantity and what is
                // still needed. With qty 7 and rows of 5 and 3, the first line moves 5 and leaves
                // 2, and the second moves 2 and leaves 0.
                decimal move_qty = qty >= invQueryModel.USABLE_QTY ? invQueryModel.USABLE_QTY : qty;
                qty = qty >= invQueryModel.USABLE_QTY ? qty - invQueryModel.USABLE_QTY : 0;
                invMoveModel.MOVE_QTY = move_qty;
                invMoveModel.TO_LOC = toloc;
                // An empty target case or LPN keeps the source row's own value.
                invMoveModel.TO_CASE_ID = string.IsNullOrEmpty(tocaseid) ? invQueryModel.CASE_ID : tocaseid;
                invMoveModel.TO_LPN_ID = string.IsNullOrEmpty(tolpnid) ? invQueryModel.LPN_ID : tolpnid;
                invMoveModel.MOVE_ID = moveId;
                invMoveModel.IS_SERIAL = fun.checkSerailControl(unity,invMoveModel.OWNER_ID, invMoveModel.SKU_ID);
                invMoveList.Add(invMoveModel);
                // Set after Add on the same object, so the listed line gets it; numbering starts
                // at 1.
                invMoveModel.LINE_ID = i++;
            }

            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            //校验明细
            if (invMoveList.Where(n => n.LOC.Equals(n.TO_LOC) && n.LPN_ID.Equals(n.TO_LPN_ID) && n.CASE_ID.Equals(n.TO_CASE_ID)).ToList().Any())
            {
                throw new BusinessException(C.R("InvInfoService_000376")); //移动数据行中格式化数据重复，请检查
            }

            var locsids = invMoveList.Select(s => s.TO_LOC).Distinct().ToList();
            unitser.GetByQuery<location>(q => locsids.Contains(q.LOC), true, false);
            var serviceLocManger = _unity.Resolve<ILocationService>();
            foreach (var m in invMoveList)
            {
                // Each line's target is checked with its own quantity, LPN, case, SKU, owner and
                // lot, with the move ID as the order; these checks run before anything is saved.
                serviceLocManger.LocValidateCheck(m.TO_LOC, (LocStrategyOperationType)LocValidateOpType.Move, LocStrategyBusinessType.Move, new LocStrategyData()
                {
                    Qty = m.MOVE_QTY,
                    LpnId = m.TO_LPN_ID,
                    CaseId = m.TO_CASE_ID,
                    SkuId = m.SKU_ID,
                    OwnerId = m.OWNER_ID,
                    Loc = m.TO_LOC,
                    KeyLot = m.KEY_LOT,
                    OrderId = m.MOVE_ID
                }, null);
            }

            // The header save reports problems as a message string, not an exception; serial
            // details and lines are saved after it.
            errMsg = SaveInvMove(invMoveModelDto, wh);
            SaveInvMoveSerialDetal(invMoveList, unity, unitOfWork);
           
            var result1 = SaveInvMoveInfo("", invMoveList,null, "Y", wh);
            foreach (var r in result1)
            {
                // Collects the messages of lines that did not save so that one error covers them
                // all.
                errMsg += r.IS_OK.Equals("Y") ? "" : r.ERROR_MSG;
            }

            if (!String.IsNullOrEmpty(errMsg))
            {
                if(!string.IsNullOrWhiteSpace(invMoveModelDto.MOVE_ID))
                {
                    try
                    {
                        // The move ID is split on commas, and each piece becomes a one-item key
                        // array as DeleteInvMove expects; a failed delete is only logged.
                        var list1 = invMoveModelDto.MOVE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
                        this.DeleteInvMove(list1, wh);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                    }
                }
                // This throw lies outside the try below, so the caller receives an exception
                // instead of a SyncResult.
                throw new BusinessException(errMsg);
            }

            List<SyncResult> syncResults = new List<SyncResult>();

            try
            {
                // Allocation must run before confirmation; both result lists are merged, and every
                // "N" message is joined with ";".
                syncResults = Allocate(moveId, wh);

                var syncResults1 = Confirm(moveId, wh);
                syncResults.AddRange(syncResults1);

                errMsg += String.Join(";", syncResults.Where(w => w.IS_OK == "N").Select(s => s.ERROR_MSG).ToArray());

                if (!String.IsNullOrEmpty(errMsg))
                {
                    if(!string.IsNullOrWhiteSpace(invMoveModelDto.MOVE_ID))
                    {
                        try
                        {
                            var list1 = invMoveModelDto.MOVE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
                            this.DeleteInvMove(list1, wh);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                        }
                    }
                    // This throw is caught by the catch below, which tries the delete again and
                    // records the message.
                    throw new BusinessException(errMsg);
                }
            }
            catch (Exception ex)
            {
                if(!string.IsNullOrWhiteSpace(invMoveModelDto.MOVE_ID))
                {
                    try
                    {
                        var list1 = invMoveModelDto.MOVE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
                        this.DeleteInvMove(list1, wh);
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogError(ex1);
                    }
                }
                // Replaces errMsg with the exception text, which for the throw above is the same
                // joined message.
                errMsg = ex.Message;
            }

            var syncResult = new SyncResult();
            // Success means no error text at all, and only then is the move ID returned.
            if (string.IsNullOrEmpty(errMsg))
            {
                syncResult.DATA_ID = moveId;
                syncResult.IS_OK = "Y";
            }
            else
            {
                syncResult.ERROR_MSG = errMsg;
                syncResult.IS_OK = "N";
            }
            return syncResult;
        }
    }
}
