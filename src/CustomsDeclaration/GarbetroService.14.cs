using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConfigurationEx;
using Quantum.FrameWorkCore.CoreEx.IoCEx;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helpers;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ServiceBase;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 设备故障信息/系统运营信息推送

#if CANNOT_COMPILE // never called; OtherMessageProcess (SaveEquipmentFailureTask/RecoverEquipmentFailureTask) is written nowhere in the tree
        /// <summary>
        /// 设备故障状态c2w
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<SyncResult> EquipmentFailureAndRecovery(List<EquipmentFailureAndRecoveryDTO> dto)
        {
            // An empty or null batch is rejected before any write.
            if (dto == null || !dto.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000034"));
            }
            List<SyncResult> rsp = dto.Select(r => new SyncResult
            {
                DATA_ID = r.ID,
                IS_OK = "Y"
            }).ToList();
            // Distinct equipment codes are computed but not used further.
            var codes = dto.Select(r => r.Equid).Distinct();
            garbetro_wcs_equipment_failure_confirm[] models = dto.Select(r =>
                new garbetro_wcs_equipment_failure_confirm
                {
                    ID = r.ID,
                    STATU = r.Statu,
                    REASO = r.Reaso,
                    EQUID = r.Equid,
                    TASK_ID = r.TASK_ID,
                    OCCUR_TIM_S = r.OccurTimS,
                    OCCUR_TIM_E = r.OccurTimE
                }).ToArray();
            // The insert is atomic: any failure rolls back the batch and is rethrown as a
            // BusinessException with only the message kept.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    _repo.BatchInsert(models);
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }

            // Follow-up tasks start only after the commit, so they read the stored confirmations.
            // Status 01 is a fault, 00 a recovery; other statuses are stored only.
            var df = dto.Where(r => r.Statu == "01").ToList();
            LogEx.LogInfo(C.R("CustomsDeclaration_000035") + df.Count().ToString());
            // Each task runs in its own scope without being awaited, so its failures do not change
            // the response, which is already Y for every row.
            df.ForEach(r => new ScopedTask(() => { OtherMessageProcess.SaveEquipmentFailureTask(r); }).Start());


            var ds = dto.Where(r => r.Statu == "00").ToList();
            ds.ForEach(r => new ScopedTask(() => { OtherMessageProcess.RecoverEquipmentFailureTask(r); }).Start());
            return rsp;
        }
#endif
        #endregion

        #region 补货指令回传

#if CANNOT_COMPILE // never called; OtherMessageProcess.SaveTaskError is written nowhere in the tree
        /// <summary>
        /// Records WCS replenishment confirmations. Rows whose replenishment was confirmed
        /// successfully are not stored as confirmations; only the remaining rows are inserted and
        /// raised as task errors.
        /// </summary>
        public List<SyncResult> InterPalnoTaskC2W(List<WcsReplenishmentConfirmDTO> dto)
        {
            if (dto == null || !dto.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000034"));
            }
            var mods = dto.Select(r => new garbetro_wcs_task_confirm
            {
                WH_ID = r.WhId,
                GUID = r.Guid,
                ID = r.ID,
                PALNO = r.Palno,
                BOX_NO = r.BoxNo,
                FROM_LOCNO = r.FromLocno,
                TO_LOCNO = r.ToLocno,
                TASK_TYP = r.TaskTyp,
                ERROR_CODE = r.Errorcode,
                SEND_DAT = r.Senddat,
                CREATED_BY = "wcs",
                CREATED_DATE = DateTime.Now,
                UPDATED_BY = "wcs",
                UPDATED_DATE = DateTime.Now
            }).ToList();

            var tailLpnBackList = new List<string>();

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var idsSuc = dto.Where(r => r.Errorcode == "00").Select(r => r.ID).Distinct();
                    //加车
                    var reps = _repo.GetByQuery<replenishment>(r => idsSuc.Contains(r.REPLENISHMENT_ID), true, false);
                    var lpnIds = reps.Select(n => n.FROM_LPN_ID).Distinct().ToList();
                    var locIds = reps.Select(n => n.FROM_LOC).Distinct().ToList();
                    var invInfo = _repo.GetByQuery<inv_lot_loc_lpn_case>(n => lpnIds.Contains(n.LPN_ID) && locIds.Contains(n.LOC) && n.INV_QTY > 0, true, false);
                    // Replenishments on the same LPNs that are already in progress: synced with
                    // status 20, or status 30 regardless of sync flag, since && binds tighter than
                    // ||.
                    var doingRepList = _repo.GetByQuery<replenishment>(r => lpnIds.Contains(r.FROM_LPN_ID) && (r.IS_SYNC_UPD == "Y" && r.REPLENISHMENT_STATUS_SC == "20" || r.REPLENISHMENT_STATUS_SC == "30"), true, false).ToList();
                    var noProcessIds = new List<string>();//细料箱
                    reps.ForEach(r =>
                    {
                        // Only C-type, non-full-case replenishments not flagged as low stock get
                        // the hold and tail-pallet checks; every loaded replenishment is still
                        // updated below.
                        if (r.PRODUCTTYPE == "C" && !r.IS_FULL_CASE && r.IsLowStock != 1)
                        {
                            var dep = invInfo.Where(n => r.FROM_LPN_ID == n.LPN_ID).OrderByDescending(n => n.INV_QTY).FirstOrDefault();//取尾托对应最大库存料箱
                            var dt = invInfo.Where(n => r.FROM_LPN_ID == n.LPN_ID);
                            // Postpones pick time to one hour after the largest case was last
                            // updated, e.g. updated 10:20 gives a start of 11:20. UpdatedDate must
                            // be set here or .Value throws and the whole batch rolls back.
                            if (dep != null && dep.Sku.Equals(r.SKU_ID) && dep.LotNum.Equals(r.LOT_NUM) && r.FROM_INV_QTY < (dep.InvQty ?? 0))
                            {
                                //入库直接补货，挑单箱补货时间，距离入库不足1小时不处理
                                r.ONWAY_STARTTIME = dep.UpdatedDate.Value.AddHours(1);
                            }
                            var srcMaxInvCase = invInfo.Where(n => r.FROM_LPN_ID == n.LPN_ID).OrderByDescending(n => n.INV_QTY).ToList().FirstOrDefault();
                            // A case is queued as a tail pallet back unless the largest case is
                            // the only one, matches SKU and lot, equals the source quantity and
                            // holds under 90; an open replenishment on any of these LPNs also
                            // suppresses it.
                            if (srcMaxInvCase == null || !(srcMaxInvCase.Sku == r.SKU_ID && srcMaxInvCase.LotAtt06 == r.LOT_NUM && r.FROM_INV_QTY == srcMaxInvCase.InvQty &&
                                dt.Count() == 1 && r.FROM_INV_QTY < 90) && !doingRepList.Any())
                            {
                                tailLpnBackList.Add(r.FROM_LPN_ID);
                            }
                        }
                        _repo.Update(r);
                        // Collects IDs confirmed with error code 00 so their DTO rows are dropped
                        // from the confirmation insert below.
                        noProcessIds.Add(r.REPLENISHMENT_ID);
                    });
                    //处理细料箱加车或不加加车
                    mods = mods.Where(a => !noProcessIds.Contains(a.ID)).ToList();
                    //补货取消标记不加车
                    if (mods.Any())
                    {
                        _repo.BatchInsert(mods.ToArray());
                        // Task errors are looked up by the confirmation ID, which carries the
                        // replenishment ID.
                        var ids = mods.Select(r => r.ID).Distinct();
                        _repo.GetByQuery<replenishment>(r => ids.Contains(r.REPLENISHMENT_ID), true, false).ForEach(r =>
                        {
                            // Runs outside the transaction and may start before the commit below,
                            // so it can see uncommitted or later rolled-back state.
                            new ScopedTask(() => { OtherMessageProcess.SaveTaskError(r, loginUser: LoginUser, ip: UserSSID); }).Start();
                        });
                    }
                    // Saves tracked updates and inserts first, then commits the explicit
                    // transaction; reversing the order would commit nothing.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }


            // Built from the tail-pallet list but not returned; the response acknowledges every
            // input row with Y.
            string tailLpnBackString = string.Join(",", tailLpnBackList);
            return dto.Select(r => new SyncResult
            {
                DATA_ID = r.ID,
                IS_OK = "Y"
            }).ToList();
        }
#endif

        #endregion

        #region 转移出库指令回传

        /// <summary>
        /// Records full-case transfer confirmations and flags replenishments reported with error
        /// code 01. Uses LoginUser, so a logged-in user context is required.
        /// </summary>
        public List<SyncResult> InterTransfeTaskC2W(List<WcsFullCaseReplenishmentConfirmDTO> dto)
        {
            if (dto == null || !dto.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000034"));
            }
            // Each confirmation gets a fresh GUID, so resending the same ID stores a new row
            // rather than replacing one.
            var mods = dto.Select(r => new garbetro_wcs_full_case_replenishment_confirm
            {
                WH_ID = r.WhId,
                GUID = Guid.NewGuid().ToString(),
                ID = r.ID,
                PAL_NO = r.Palno,
                BOX_CODE = r.Boxcode,
                DET_ADDRE = r.Detaddre,
                ERROR_CODE = r.Errorcode,
                SEND_DAT = r.Senddat,
                CREATED_BY = LoginUser.UserName,
                CREATED_DATE = DateTime.Now,
                UPDATED_BY = LoginUser.UserName,
                UPDATED_DATE = DateTime.Now
            }).ToArray();
            var ids = dto.Select(r => r.ID).Distinct();
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    _repo.BatchInsert(mods);
                    //转异常
                    _repo.GetByQuery<replenishment>(r => ids.Contains(r.REPLENISHMENT_ID), true, false).ForEach(r =>
                    {
                        // Only error code 01 marks the replenishment; with duplicate IDs the first
                        // row with 01 wins.
                        var model = mods.FirstOrDefault(a => a.ID == r.REPLENISHMENT_ID && a.ERROR_CODE == "01");
                        if (model != null)
                        {
                            r.ERROR_CODE = model.ERROR_CODE;
                            _repo.Update(r);
                        }
                    });
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }
            // Event logs are written after the commit for error rows, one background task each.
            var ls = dto.Where(r => (r.Errorcode == "01")).Select(r => r).ToList();
            if (ls.Any())
            {
                ls.ForEach(r =>
                {
                    new ScopedTask(() =>
                    {
                        MessageTool.SaveEventLog("WMS",
                            C.R("整箱补货任务完成"),
                             JsonConvert.JsonSerializer(r, false),
                            LoginUser,
                            UserSSID,
                            wh: _whModel);
                    }).Start();
                });
            }
            return dto.Select(r => new SyncResult
            {
                DATA_ID = r.ID,
                IS_OK = "Y"
            }).ToList();
        }

        #endregion
    }
}
