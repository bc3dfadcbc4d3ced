/*
 * Releases held inventory quantity for one lot, location, LPN and case key, first checking the
 * request against the matching vinventory row. If HOLD_ID finds no inv_hold record, the requested
 * amount is spread over every open hold record for the key. Otherwise only that one record is
 * reduced. Each touched record is updated, a hold detail is saved through InvHoldService, and the
 * EDI and EAP sends are handed to ScopedTask. Both paths then write a hold transaction and adjust
 * inventory by the negated unhold quantity.
 */
using AutoMapper;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.CodeGeneration;
using Quantum.FrameWorkCore.WebServiceLoader;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkContext;
using SCM.MESExchange.ServiceContract;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.WebAPI.Common;
using SCM.WMS7.DTO.WebAPI.In;
using SCM.WMS7.DTO.WebAPI.Out;
using SCM.WMS7.Model.EfExtentions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service._923C;
using SCM.WMS7.Service.API;
using SCM.WMS7.Service.API.AGVTSK;
using SCM.WMS7.Service.API.WTCTSK;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Control;
using SCM.WMS7.Service.MES;
using System;
using System.Linq;
using SCM.WMS7.DTO.Result;
using SCM.TMS7.ServiceContract;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.ServiceLoader;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Export;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 存放作业的相关方法
    /// </summary>
    public partial class InvFunction : BaseService
    {
        #region 库存Hold处理
        /// <summary>
        /// 释放hold
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <param name="isAutoCommit"></param>
        public void ExecuteInvUnHold(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, InvHoldEditDTO item, string userID, bool isAutoCommit = true)
        {
            // Every repository and service is resolved from the same work context passed in by the
            // caller.
            var _holdRepo = unity.Resolve<CrudRepository<inv_hold>>();
            var invRepo = unity.Resolve<CrudRepository<vinventory>>();
            var invCommon = unity.Resolve<InvCommonMethod>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var nnService = unity.Resolve<NextNumGenService>();
            var _service = unity.Resolve<InvHoldService>();
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            string userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

            //检查当前状态能否UnHold
            var detailModel = _holdRepo.GetByID(item.HOLD_ID);
            // Only the first inventory row matching LOT, LOC, LPN_ID and CASE_ID is used, both for
            // the hold-quantity check and for the transaction written at the end.
            var invModel = invRepo.GetByQuery(q => q.LOT == item.LOT && q.LOC == item.LOC && q.LPN_ID == item.LPN_ID && q.CASE_ID == item.CASE_ID).FirstOrDefault();
            if (invModel == null) throw new BusinessException(C.R("Inv_000107")/*执行异常，未找到有效库存信息*/);
            // This first check is against the inventory row's total HOLD_QTY; each branch below
            // repeats it against the hold records themselves.
            if (CommonMethod.GetDecValue(item.UNHOLD_QTY) > CommonMethod.GetDecValue(invModel.HOLD_QTY)) throw new BusinessException(C.R("Inv_000109")/*UNHOLD数量不得大于实际HOLD的数量*/);

            //kpi仓库信息
            var whModel = CommonMethod.GetWh(unity);
            // A HOLD_ID that matches no record takes the key-wide path; a found record takes the
            // single-record path below.
            if (detailModel == null)/*全部UNHOLD*/
            {
                // These fields are set on the request before it is mapped, so detailModel carries
                // UnHold status and a zero hold quantity into InsertInvHoldTrans.
                item.HOLD_STATUS_SC = HoldStatus.UnHold;
                item.HOLD_QTY = 0;
                item.UNHOLD_BY = userID;
                item.UNHOLD_DATE = DateTime.Now;
                item.UPDATED_BY = userID;

                detailModel = WmsAutoMapper.Mapper.Map<InvHoldEditDTO, inv_hold>(item);
                this.AutoFillModelData(detailModel);
                // WH_ID is assigned after AutoFillModelData, so the request's warehouse is the
                // value kept.
                detailModel.WH_ID = item.WH_ID;

                ///保证库存时，取实际HOLD 数量大于0的那条数据进行操作
                var invHoldData = _holdRepo.GetByQuery(q => q.LOT == item.LOT && q.KEY_LOT == item.KEY_LOT && q.LOC == item.LOC && q.LPN_ID == item.LPN_ID && q.CASE_ID == item.CASE_ID && q.SKU_ID == item.SKU_ID && q.OWNER_ID == item.OWNER_ID && q.HOLD_QTY > 0);
                // Example: open holds of 5 and 3 sum to 8, so a request for 10 is rejected here.
                // With no open records the sum is 0, so only a request of 0 or less passes.
                if (CommonMethod.GetDecValue(item.UNHOLD_QTY) > invHoldData.Sum(h => CommonMethod.GetDecValue(h.HOLD_QTY))) throw new BusinessException(C.R("Inv_000109")/*UNHOLD数量不得大于实际HOLD的数量*/);
                // With no open records, nothing is updated and no sends run, but the transaction
                // and inventory update at the end still execute.
                if (invHoldData.Count > 0)
                {
                    var num = item.UNHOLD_QTY;//接收操作数量
                    // Records are consumed in query order. Example: a request for 6 over holds of
                    // 5 and 3 fully releases the first one (num drops to 1), then takes 1 from the
                    // second, leaving HOLD_QTY 2 with status PartUnHold.
                    foreach (var hold in invHoldData)
                    {
                        var sendData = new InvHoldDetailEditDTO();
                        WmsAutoMapper.Mapper.Map<inv_hold, InvHoldDetailEditDTO>(hold, sendData);
                        if (num >= hold.HOLD_QTY)
                        {
                            hold.UNHOLD_QTY = hold.HOLD_QTY;
                            sendData.UNHOLD_QTY = hold.HOLD_QTY;
                            // hold.UNHOLD_QTY was just set to this record's hold quantity, so num
                            // drops by exactly what the record released.
                            num = CommonMethod.GetDecReduce(num, hold.UNHOLD_QTY);
                            hold.HOLD_QTY = 0;//clear up
                        }
                        else
                        {
                            // A partial release adds to the record's existing UNHOLD_QTY, while
                            // sendData carries only the amount released in this call.
                            hold.UNHOLD_QTY = CommonMethod.GetDecPlus(num, hold.UNHOLD_QTY);//umhold_qty sum
                            sendData.UNHOLD_QTY = num;
                            hold.HOLD_QTY = CommonMethod.GetDecReduce(hold.HOLD_QTY, num);
                            num = 0;
                        }
                        hold.UNHOLD_BY = userID;
                        hold.UNHOLD_DATE = DateTime.Now;
                        sendData.UNHOLD_BY = userID;
                        sendData.UNHOLD_DATE = DateTime.Now;
                        sendData.UNHOLD_REASON_SC = item.HOLD_REASON_SC;
                        sendData.UNHOLD_REASON_DESCR = item.HOLD_REASON_DESCR;
                        sendData.IS_EDI_SYNC_FLG = "N";
                        if (hold.HOLD_QTY > 0)
                        {
                            hold.HOLD_STATUS_SC = HoldStatus.PartUnHold;
                        }
                        else
                        {
                            hold.HOLD_STATUS_SC = HoldStatus.UnHold;
                        }
                        // Each touched record is updated and gets its own saved detail, so one
                        // request can produce several detail rows.
                        _holdRepo.Update(hold);
                        _service.SaveInvHoldDetail(sendData, isAutoCommit);
                        // Stops once the requested amount is used up, so later holds stay
                        // untouched. The amount never exceeds all open holds, as checked
                        // before the loop.
                        if (num == 0)
                        {
                            break;
                        }
                    }
                    // The EDI and EAP sends run through ScopedTask, which hands in its own profile
                    // for resolving the EAP service. This happens once after the loop, not once
                    // per record.
                    ScopedTask.Run(profile =>
                    {
                        //发送数据给EDI unhold明细
                        #region 发送数据给EDI
                        EDIDomesticService.SendData(profile, userID);
                        #endregion

                        //发送数据给EAP
                        #region 发送数据给EAP
                        var senddataEap = new inv_hold();
                        string url = SCM.WMS7.ServiceContract.EAP_DynamicURLService.SendInvUnHoldInfoToEDI;
                        var result = profile.Resolve<SCM.EAP.ServiceContract.Service.Interface.IEAPHandlerService595>().SendDataToEap(url, senddataEap);
                        #endregion
                    });
                }
            }
            else/*部分UNHOLD*/
            {
                // Only a record already in UnHold status is rejected; PartUnHold and other
                // statuses can still be released.
                if (detailModel.HOLD_STATUS_SC.Equals(HoldStatus.UnHold))
                {
                    throw new BusinessException(C.R("Inv_000111")/*执行异常，指定条件:HoldID+LOT+LOC+LPN+CASE 的inv_Hold状态为非HOLD状态*/);
                }
                var sendData = new InvHoldDetailEditDTO();
                WmsAutoMapper.Mapper.Map<inv_hold, InvHoldDetailEditDTO>(detailModel, sendData);

                // A zero quantity means "release everything left on this record". Example:
                // HOLD_QTY 4 with request 0 becomes request 4, and the record ends in UnHold
                // status.
                if (item.UNHOLD_QTY == 0)
                {
                    item.UNHOLD_QTY = detailModel.HOLD_QTY;
                }
                // UNHOLD_QTY must stay within this record's HOLD_QTY; CheckQty runs after the update.
                if (CommonMethod.GetDecValue(item.UNHOLD_QTY) > CommonMethod.GetDecValue(detailModel.HOLD_QTY)) throw new BusinessException(C.R("Inv_000109")/*UNHOLD数量不得大于实际HOLD的数量*/);
                // Example: HOLD_QTY 4 and UNHOLD_QTY 1 with a request of 3 give UNHOLD_QTY 4 and
                // HOLD_QTY 1, so the status becomes PartUnHold.
                detailModel.UNHOLD_QTY = detailModel.UNHOLD_QTY + item.UNHOLD_QTY;
                detailModel.HOLD_QTY = detailModel.HOLD_QTY - item.UNHOLD_QTY;
                sendData.UNHOLD_QTY = item.UNHOLD_QTY;
                sendData.UNHOLD_BY = userID;
                sendData.UNHOLD_DATE = DateTime.Now;
                sendData.UNHOLD_REASON_SC = item.HOLD_REASON_SC;
                sendData.UNHOLD_REASON_DESCR = item.HOLD_REASON_DESCR;
                sendData.IS_EDI_SYNC_FLG = "N";
                if (detailModel.HOLD_QTY == 0)
                {
                    detailModel.HOLD_STATUS_SC = HoldStatus.UnHold;
                }
                else
                {
                    detailModel.HOLD_STATUS_SC = HoldStatus.PartUnHold;
                }
                // The chained assignments stamp the same user on the request and the record. The
                // record's UNHOLD_DATE gets the same timestamp as the request.
                item.UPDATED_BY = detailModel.UNHOLD_BY = userID;
                item.UNHOLD_DATE = detailModel.UNHOLD_DATE = DateTime.Now;
                _holdRepo.Update(detailModel);
                _service.SaveInvHoldDetail(sendData, isAutoCommit);
                CommonMethod.CheckQty(detailModel);
                ScopedTask.Run(profile =>
                {
                    //发送数据给EDI unhold明细
                    #region 发送数据给EDI
                    EDIDomesticService.SendData(profile, userID);
                    #endregion

                    //发送数据给EAP
                    #region 发送数据给EAP
                    var senddataEap = new inv_hold();
                    string url = SCM.WMS7.ServiceContract.EAP_DynamicURLService.SendInvUnHoldInfoToEDI;
                    var result = profile.Resolve<SCM.EAP.ServiceContract.Service.Interface.IEAPHandlerService595>().SendDataToEap(url, senddataEap);
                    #endregion
                });
            }

            //写trans
            invTransRecord.InsertInvHoldTrans(unity, _unitofWork, detailModel, null, invModel, false, null);

            #region//更新库存
            // The quantity passed is 0 minus UNHOLD_QTY, so an unhold of 6 is sent as -6 under the
            // Hold operation type. On the key-wide path this is the full requested amount; on the
            // single-record path it may be the remaining hold substituted for a zero request.
            invTransRecord.ExecuteSpInventory(_unitofWork, item, "InvHoldEditDTO", "N", InvOperationType.Hold, CommonMethod.GetDecReduce(0, item.UNHOLD_QTY));
            #endregion
        }
        #endregion
    }
}
