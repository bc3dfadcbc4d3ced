using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Panda.DynamicWebApi;
using Quantum.Applications;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExpressionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.WCS;
using SCM.Contract.Configration.DTO;
using SCM.WebWork.BusinessCore.ApplicationService;
using SCM.WMS7.DAO.Query;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.DataMapping;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Form;
using SCM.WMS7.DTO.Monitor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Transform.Sku;
using SCM.WMS7.Model.Dao.Consigns;
using SCM.WMS7.Model.Dao.Inbound;
using SCM.WMS7.Model.Dao.Containers;
using SCM.WMS7.Model.Dao.Inventory;
using SCM.WMS7.Model.Dao.Outbound;
using SCM.WMS7.Model.Inbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Helpers;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Interface;
using SCM.WMS7.Service.Common.WCS;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Quantity;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WCS;
using SCM.WMS7.Service.WMS;
using SCM.WMS7.Service.WMS.Outbound.Restrain;
using SCM.WMS7.Service.Customization;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WebWork.BusinessCore.Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 发送EMS
        /// </summary>
        public SyncResult DoSendDORVAROInformation(List<EquipmentFailureAndRecoveryDTO> dto)
        {
            var rsp = new List<SyncResult>();
            var msg = new SyncResult();
            try
            {
                
                //设备故障，关闭该地址
                dto.ForEach(r =>
                {
                    var zone = _repo.Get<grid_port>(a => a.GRID_PORT_ID == r.Equid && a.GRID_PORT_TYPE == "80");
                    // Only ports of type "80" are handled; an Equid matching no such port is
                    // skipped without logging.
                    if (zone != null)
                    {
                        LogEx.LogInfo(C.R("CustomsDeclaration_000036") + zone.GRID_PORT_ID);
                        // A missing zone list is logged and the device is skipped, so later
                        // devices are still processed.
                        if (string.IsNullOrEmpty(zone.GRID_PORT_ZONE_ID))
                        {
                            LogEx.LogError(C.R("CustomsDeclaration_000037"));
                            return;
                        }
                        // The zone field holds a comma-separated list; for "Z1,Z2" the locations
                        // of both zones are frozen and checked.
                        var zoneIds = zone.GRID_PORT_ZONE_ID.Split(',');
                        //关闭地址
                        var locModel = _repo.GetByQuery<location>(_ => zoneIds.Contains(_.ZONE_ID),true);
                        if (locModel.Any())
                        {
                            LogEx.LogInfo(C.R("CustomsDeclaration_000038") + locModel.Select(x => x.LOC).ToSplit(","));
                            var locIds = locModel.Select(_ => _.LOC).Distinct();
                            //冻结库存
                            var vinventories = _repo.GetByQuery<vinventory>(a => locIds.Contains(a.LOC) && a.HOLD_QTY == 0 && a.AVAILABLE_QTY > 0, true);
                            var Invholds = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvHoldEditDTO>>(vinventories.ToList());
                            Invholds.ForEach(a =>
                            {
                                // Each mapped hold entry is paired back to its source row by lot,
                                // location, LPN and case so the whole available quantity is held,
                                // e.g. 12 available becomes a hold of 12.
                                var l = vinventories.First(b => b.LOT == a.LOT && b.LOC == a.LOC && b.LPN_ID == a.LPN_ID && b.CASE_ID == a.CASE_ID);
                                a.HOLD_QTY = l.AVAILABLE_QTY;
                                // The device id is stored as both hold reason code and description
                                // so the hold can be traced to the faulting device.
                                a.HOLD_REASON_SC = r.Equid;
                                a.HOLD_REASON_DESCR = r.Equid;
                            });
                            LogEx.LogInfo(C.R("CustomsDeclaration_000039") + Newtonsoft.Json.JsonConvert.SerializeObject(Invholds));
                            // The hold runs before the transaction below opens, so a failure while
                            // disabling locations leaves the stock frozen.
                            _invInfoService.ExecuteHold(Invholds);

                            #region 库存时空
                            var unitofWork1 = this._unitofWork.DataContext.Database.BeginTransaction();
                            try
                            {
                                var invLocinfo = _repo.GetByQuery<inv_lot_loc_lpn_case>(_ => locIds.Contains(_.LOC), true).ToList();
                                // A location whose inventory rows sum to zero or less counts as
                                // empty, e.g. rows of 5 and -5 at one location.
                                var emLocIds = invLocinfo.GroupBy(a => a.LOC).Where(a => a.Sum(b => b.INV_QTY) <= 0).Select(a => a.Key);
                                var emLocInvLocIds = invLocinfo.Select(a => a.LOC).Distinct();
                                // Locations in the zones that have no inventory row at all are
                                // disabled as well.
                                var noInvLocIds = locModel.Where(a => !emLocInvLocIds.Contains(a.LOC)).Select(a => a.LOC);
                                // Only locations still in status "OK" are changed; locations
                                // already in another status keep it.
                                var actUpdLoc = locModel.Where(a => a.STATUS == "OK" && (emLocIds.Contains(a.LOC) || noInvLocIds.Contains(a.LOC))).ToList();
                                LogEx.LogInfo(C.R("CustomsDeclaration_000040") + noInvLocIds.ToSplit(",")); 
                                actUpdLoc.ForEach(a =>
                                {
                                    a.STATUS = "Disable";
                                });

                                // The unit-of-work save runs inside the explicit transaction, so
                                // both commits must stay in this order for the status change to be
                                // kept.
                                _unitofWork.Commit(true);
                                unitofWork1.Commit();
                            }
                            catch (Exception e)
                            {
                                unitofWork1.Rollback();
                                // A failure here is rolled back and reported to the caller through
                                // the returned result.
                                msg.ERROR_MSG = e.Message;
                                msg.ExceptionInfo = e;
                                var value = rsp.FirstOrDefault(a => a.DATA_ID == r.ID);
                                if (value != null)
                                {
                                    value.IS_OK = "N";
                                    value.ERROR_MSG = e.Message;
                                }
                            }
                            finally
                            {
                                unitofWork1.Dispose();
                            }
                            #endregion
                        }
                    }
                });
            }
            catch (Exception e)
            {
                msg.ERROR_MSG = e.Message;
                msg.ExceptionInfo = e;
            }
            // The returned result carries only the last error caught; per-device success
            // is not reported.
            return msg;
        }

#if CANNOT_COMPILE // never called; CommonMethod.DeletePickToLightData and WCSApiInvokeHelper.HttpPostInvokeWCS are written nowhere in the tree
        /// <summary>
        /// 补货回传
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public List<SyncResult> WCSReplenishmentConfirm(List<WcsReplenishmentConfirmDTO> dto)
        {
            List<SyncResult> result = new List<SyncResult>();
            // The shared confirm lock serialises every confirmation call; it is released in the
            // finally block, so every path out must pass through it.
            Monitor.Enter(TaskWork.WCSConfirmLock);
            try
            {
                var mods = _repo.GetByQuery<garbetro_wcs_task_confirm>(n => dto.Select(x => x.ID).Contains(n.ID), true);


                var tailLpnBackList = new List<string>();
                // Only confirmations with no error code count as successful and lead to splitting
                // and the callback.
                var idsSuc = mods.Where(n => string.IsNullOrEmpty(n.ERROR_CODE)).Select(n => n.ID);
                //判断是否存在未处理的补货任务
                if (idsSuc != null && idsSuc.Count() > 0)
                {
                    var lpnIds = mods.Where(n => idsSuc.Contains(n.ID)).Select(n => n.LPN_ID).ToList();
                    var locIds = mods.Where(n => idsSuc.Contains(n.ID)).Select(n => n.DET_ADDRE).ToList();
                    var invInfo = _repo.GetByQuery<inv_lot_loc_lpn_case>(_ => lpnIds.Contains(_.LPN_ID) || locIds.Contains(_.LOC), true).ToList();
                    // Tasks in status "150" or "160" are ignored; open tasks whose source location
                    // is a confirmed destination address are the ones processed.
                    var doingRepList = _repo.GetByQuery<replenishment>(_ => _.REPLENISHMENT_STATUS_SC != "150" && _.REPLENISHMENT_STATUS_SC != "160"
                        && locIds.Contains(_.FROM_LOC), true).ToList();
                    var noProcessIds = new List<string>();
                    doingRepList.ForEach(r =>
                    {
                        var curInv = invInfo.Where(n => n.LPN_ID == r.FROM_LPN_ID).ToList();
                        var curAviQty = curInv.Sum(n => n.INV_QTY);
                        // Quantity still reserved by other open tasks for the same location, LPN,
                        // owner and SKU is subtracted from the stock on that LPN before comparing.
                        var otherRepQty = doingRepList.Where(p => p.FROM_LOC == r.FROM_LOC && p.FROM_LPN_ID == r.FROM_LPN_ID
                        && p.OWNER_ID == r.OWNER_ID && p.SKU_ID == r.SKU_ID && p.REPLENISHMENT_ID != r.REPLENISHMENT_ID)?.Sum(s => s.REP_TASK_QTY);
                        LogEx.LogInfo(C.R($"补货任务ID{r.REPLENISHMENT_ID},库存数量{curAviQty},在途补货数量{otherRepQty},本次任务数量{r.REP_TASK_QTY}"));
                        // Closed tasks are skipped but recorded so no callback is sent for them.
                        if (r.REPLENISHMENT_STATUS_SC == ReplenishmentStatus.Closed.ToString())
                        {
                            noProcessIds.Add(r.REPLENISHMENT_ID);
                            return;
                        }
                        var sbInv = new StringBuilder();
                        foreach (var inv in curInv)
                        {
                            sbInv.Append($"[LOT]{inv.LOT}[LOC]{inv.LOC}[LPN_ID]{inv.LPN_ID}[CASE_ID]{inv.CASE_ID}({inv.INV_QTY})");
                        }
                        LogEx.LogInfo(C.R("补货任务ID" + r.REPLENISHMENT_ID + ",LPN" + r.FROM_LPN_ID + ",库存情况:" + sbInv.ToString()));
                        var remindQty = curAviQty - otherRepQty;
                        // When what is left after other tasks equals this task's quantity, the
                        // whole LPN goes to this task, so it is marked fetched instead of being
                        // split.
                        if ((decimal)new decimal?[] { remindQty }.GetDecReduce() == r.REP_TASK_QTY)
                        {
                            r.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Get.ToString();
                            r.UPDATED_DATE = DateTime.Now;
                            r.UPDATED_BY = LoginUser.UserName;
                            _repo.Update(r);
                            noProcessIds.Add(r.REPLENISHMENT_ID);
                            return;
                        }
                        //int 取整
                        decimal perQty = 0;
                        // Pack level "3" gives the case size that each split task carries.
                        var pack = _repo.Get<pack_detail>(a => a.PACK_ID == r.PACK_ID && a.PACK_LEVEL == "3");
                        if (pack == null)
                            throw new BusinessException(string.Format(C.R("CustomsDeclaration_000042"), r.PACK_ID));
                        perQty = pack?.PACK_QTY ?? 0;
                        if (perQty == 0)
                            throw new BusinessException(string.Format(C.R("CustomsDeclaration_000043"), r.PACK_ID));
                        // The task quantity is cut to an int before the check, so a fractional
                        // quantity is checked on its whole part only.
                        var taskOriQty = (int)r.REP_TASK_QTY.GetValueOrDefault();
                        // Only whole cases can be split; for example 25 with a case of 12 throws,
                        // and the outer catch returns "N" for every item in the call.
                        if (taskOriQty % perQty != 0)
                            throw new BusinessException(string.Format(C.R("CustomsDeclaration_000044"), r.REPLENISHMENT_ID, r.REP_TASK_QTY, r.PACK_ID));
                        // For example 36 with a case of 12 gives three tasks, numbered "-1" to
                        // "-3" after the parent id.
                        decimal groupNum = taskOriQty / perQty;
                        var eaPack = _repo.Get<pack_detail>(a => a.PACK_ID == r.PACK_ID && a.PACK_LEVEL == "1");
                        var rMods = new List<replenishment>();
                        for (int i = 0; i < groupNum; i++)
                        {
                            replenishment tr = WmsAutoMapper.Mapper.Map<replenishment, replenishment>(r);
                            tr.REPLENISHMENT_ID = $"{tr.REPLENISHMENT_ID}-{i + 1}";
                            tr.ORIGINAL_REPLENISHMENT_ID = r.REPLENISHMENT_ID;
                            tr.REP_TASK_QTY = perQty;
                            tr.REP_QTY = perQty;
                            tr.REP_CONFIRM_QTY = 0;
                            tr.PACK_QTY = perQty;
                            tr.UOM_ID = pack.UOM_ID;
                            tr.EA_UOM_ID = eaPack?.UOM_ID;
                            // Each child task starts in status "30" with nothing confirmed yet,
                            // and the parent is set to "150" so it is skipped on later calls.
                            tr.REPLENISHMENT_STATUS_SC = "30";
                            tr.IS_SYNC_UPD = "N";
                            tr.CREATED_DATE = DateTime.Now;
                            tr.CREATED_BY = LoginUser.UserName;
                            tr.UPDATED_DATE = DateTime.Now;
                            tr.UPDATED_BY = LoginUser.UserName;
                            rMods.Add(tr);
                        }
                        _repo.BatchInsert(rMods.ToArray());
                        r.REPLENISHMENT_STATUS_SC = "150";
                        r.UPDATED_DATE = DateTime.Now;
                        r.UPDATED_BY = LoginUser.UserName;
                        _repo.Update(r);
                    });
                    try
                    {
                        // Confirmations whose tasks were closed or marked fetched get no callback.
                        var filterMods = mods.Where(n => !noProcessIds.Contains(n.REPLENISHMENT_ID)).ToList();

                        LogEx.LogInfo("补货回传noProcessIds:" + string.Join(",", noProcessIds));
                        LogEx.LogInfo("补货回传mods:" + string.Join(",", mods.Select(n => n.ID)));
                        LogEx.LogInfo("补货回传filterMods:" + string.Join(",", filterMods.Select(n => n.ID)));
                        filterMods.ForEach(n =>
                        {
                            #region 通知WCS完成
                            var r = _repo.Get<replenishment>(o => o.REPLENISHMENT_ID == n.REPLENISHMENT_ID, true);
                            if (r != null)
                            {
                                var mod = mods.FirstOrDefault(m => m.REPLENISHMENT_ID == r.REPLENISHMENT_ID);
                                if (mod != null)
                                {
                                    r.ERROR_CODE = mod.ERROR_CODE;
                                    _repo.Update(r);
                                    var mesData = dto.FirstOrDefault(n => n.REPLENISHMENT_ID == r.REPLENISHMENT_ID);
                                    if (mesData != null)
                                    {
                                        // The control-system callback runs on a separate task, so
                                        // its result and any error never reach this method's
                                        // result, and it runs after the lock is released.
                                        new ScopedTask(new Action(() =>
                                        {
                                            #region 上架缓存删除

                                            CommonMethod.DeletePickToLightData();

                                            #endregion

                                            WCSApiManagerMessageDTO<WCSReplenishmentConfirmUpWCSSendDTO> confirmApiMsg
                                            = new WCSApiManagerMessageDTO<WCSReplenishmentConfirmUpWCSSendDTO>();
                                            confirmApiMsg.CLASS_CODE = "WorkOrderScheduler";
                                            confirmApiMsg.METHOD_CODE = "RecReplenishmentConfirm";
                                            confirmApiMsg.PARAMS = new WCSApiManagerMessageParamDTO<WCSReplenishmentConfirmUpWCSSendDTO>
                                            {
                                                ID = mesData.ID,
                                                EXECUTION_DATE_TIME = mesData.EXECUTION_DATE_TIME,
                                                EXECUTION_RESULT = mesData.EXECUTION_RESULT,
                                                EXECUTION_RESULT_CODE = mesData.EXECUTION_RESULT_CODE,
                                                FROM_LPN = mesData.FROM_LPN,
                                                ORDER_TYPE = mesData.ORDER_TYPE,
                                                TO_LPN = mesData.TO_LPN,
                                                WORK_ID = mesData.WORK_ID,
                                                REPLENISHMENT_SEQ = mesData.REPLENISHMENT_SEQ
                                            };
                                            // The retry argument is passed through as given; how
                                            // it is used is decided by the helper.
                                            var ret44 = WCSApiInvokeHelper.HttpPostInvokeWCS(confirmApiMsg, retry: 9000);

                                            #region 补货中小车容器
                                            LogEx.LogInfo("补货中小车容器" + Newtonsoft.Json.JsonConvert.SerializeObject(confirmApiMsg));
                                            #endregion
                                        })).Start();
                                    }

                                    r.TRANSIT_LOC = mod.DET_ADDRE;
                                    _repo.Update(r);
                                    // Ids of confirmed tasks are joined into OTHER_INFO of every
                                    // result item.
                                    tailLpnBackList.Add(r.REPLENISHMENT_ID);
                                }
                            }
                            #endregion
                        });
                    }
                    catch (Exception e)
                    {
                        // An error while sending callbacks is only logged, and every item is still
                        // returned as "Y".
                        LogEx.LogInfo(e.ToString());
                    }

                }

                var tailLpnBackString = string.Join(",", tailLpnBackList);
                // Every input item gets the same result, including items whose confirmation
                // carried an error code.
                result = dto.Select(r => new SyncResult
                {
                    DATA_ID = r.ID,
                    IS_OK = "Y",
                    OTHER_INFO = tailLpnBackString
                }).ToList();
            }
            catch (Exception e)
            {
                result = dto.Select(r => new SyncResult
                {
                    DATA_ID = r.ID,
                    IS_OK = "N",
                    ERROR_MSG = e.Message
                }).ToList();
                LogEx.LogError(e.ToString());
            }
            finally
            {
                Monitor.Exit(TaskWork.WCSConfirmLock);
            }
            return result;
        }
#endif
    }
}
