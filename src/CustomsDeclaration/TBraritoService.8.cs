/*
 * Checks and updates the status of the current sampling container, builds difference records for
 * sampled details, and confirms pallet putaway, including the occupy/release rule for grid
 * locations. The sampling helpers all read the shared `_samplingContainer` field, so it must
 * already be loaded. `CheckSamplingContainerOrderExist` should run before any helper that
 * dereferences it. `PutawayConfirm` validates the pallet and both locations, then opens a database
 * transaction. Inside it, it either confirms, redirects or creates putaway tasks through one
 * `PutawayProcessor`, then adjusts neighbouring grid cells via `IsNeedOccupyOrFree` and
 * `OccupyFreeLoc`. All `_repo` changes are saved together when `_unitOfWork` commits, before the
 * transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Base;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.ClientProxy.CMS.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CodeSetting;
using SCM.WMS7.Service.Common.ExpressionEx;
using SCM.WMS7.Service.Common.Processor;
using WmsAutoMapper;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework.Core.SuperType.BaseClass;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Interface;
using Quantum.FrameWorkCore.WebApp;
using SCM.ClientProxy.CMS.DTO;
using SCM.WMS7.Service.Common.CreatePdfService;
using SCM.WMS7.Service.Common.FTP;
using SCM.ClientProxy.Configration.IService;
using SCM.WMS7.Service.Common.WebService;
using Quantum.FrameWorkCore.WebUI;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        #region 公用方法

        /// <summary>
        /// 修改抽检容器任务状态
        /// </summary>
        private void UpdateSamplingContainerTaskStatus(int status)
        {
            // Only the first task of the current container is changed; if the container has no
            // task, nothing happens. `_samplingContainer` must not be null here.
            var samplingContainerTask =
                _repo.GetByQuery<sampling_container_task>(x => x.SAMPLING_CONTAINER_ID == _samplingContainer.SAMPLING_CONTAINER_ID, true)
                    .FirstOrDefault();
            if (samplingContainerTask != null)
            {
                samplingContainerTask.STATUS = status;
                AutoFillModelData(samplingContainerTask);
                _repo.Update(samplingContainerTask);
            }
        }

        /// <summary>
        /// 检查抽检容器是否存在
        /// </summary>
        private void CheckSamplingContainerOrderExist()
        {
            // The other sampling helpers use `_samplingContainer` without a null check, so this
            // check has to run before them.
            if (_samplingContainer == null)
            {
                throw new BusinessException(R("抽检容器不存在"));
            }
        }

        /// <summary>
        /// 检查抽检容器状态是否满足条件
        /// </summary>
        private void CheckSamplingContainerStatus(params SamplingContainerStatus[] status)
        {
            // A Finished container is rejected before the allowed list is consulted, so passing
            // Finished in `status` still throws.
            if (_samplingContainer.STATUS == SamplingContainerStatus.Finished.Ordinal()) {
                throw new BusinessException(string.Format("{0}," + R("Review_000621"), _samplingContainer.SAMPLING_CONTAINER_ID));
            }
            // The stored int is cast to the enum for the comparison. For example, if `status` is
            // {New, Processing} and the stored value is neither, the error lists the allowed
            // names.
            if (!status.Contains((SamplingContainerStatus)_samplingContainer.STATUS))
            {
                SysCodeSetting statusSysCodeSetting = new SysCodeSetting(SysCodeSetting.SAMPLING_CONTAINER_STATUS, null);
                List<string> statusNameList = new List<string>();
                foreach (SamplingContainerStatus param in status)
                {
                    // Only statuses that the code setting knows get a display name, so the listed
                    // names can be fewer than the values passed in.
                    if (statusSysCodeSetting.HasProcess(param.Ordinal()))
                        statusNameList.Add(statusSysCodeSetting.GetDetailName(param.Ordinal().ToString()));
                }
                // The container ID is placed through `{1}`, and the joined status names fill any
                // `{0}` in the localized text.
                throw new BusinessException(string.Format("{1}," + R("Review_000622"), string.Join(",", statusNameList), _samplingContainer.SAMPLING_CONTAINER_ID));
            }
        }

        /// <summary>
        /// 更新抽检容器状态
        /// </summary>
        private void UpdateContainerStatusComplete(SamplingContainerStatus status)
        {
            // `Ordinal` gives the int form of the enum that the status columns store.
            int toStatus = status.Ordinal();
            var loginUser = UserContext.GetLoginUser();
            // Finds the existing log row for this container and target status. If there is none,
            // no log row is created and only the container's status changes below.
            sampling_container_status statusLog = _repo.Get<sampling_container_status>(q =>
                q.ORDER_ID == _samplingContainer.SAMPLING_CONTAINER_ID && q.STATUS == toStatus);
            if (statusLog != null)
            {
                // The begin and end execution times are both stamped with the moment of this call.
                statusLog.EXECUTE_B_DATE = DateTime.Now;
                statusLog.EXECUTE_E_DATE = DateTime.Now;
                statusLog.EXECUTE_BY = loginUser.UserID;
                statusLog.UPDATED_BY = loginUser.UserID;
                statusLog.UPDATED_DATE = DateTime.Now;
                _repo.Update(statusLog);
            }

            // The container status is set whether or not a log row was found.
            _samplingContainer.STATUS = toStatus;
            _repo.Update(_samplingContainer);
        }

        /// <summary>
        /// 组装抽检差异单据
        /// </summary>
        private List<sampling_container_task_diff> OriganizationTaskDiffList(
            List<sampling_container_detail> diffSampledDetailModelList,
            List<SamplingContainerDetailDto> samplingDetailList)
        {
            // Null or empty input gives an empty list rather than null, so callers can iterate it
            // directly.
            if (diffSampledDetailModelList == null || !diffSampledDetailModelList.Any())
            {
                return new List<sampling_container_task_diff>();
            }

            List<sampling_container_task_diff> taskDiffList = new List<sampling_container_task_diff>();
            // Each differing detail yields exactly one diff record. The task ID, sampling type and
            // barcode are left empty.
            foreach (var diffItem in diffSampledDetailModelList)
            {
                //差异单记录
                sampling_container_task_diff taskDiff = new sampling_container_task_diff()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    SAMPLING_TASK_ID = string.Empty,
                    SAMPLING_CONTAINER_ID = diffItem.SAMPLING_CONTAINER_ID,
                    SAMPLING_TYPE = string.Empty,
                    SAMPLING_DIFF_QTY = GetDiffQty(diffItem.SAMPLING_SKU_QTY ?? 0, diffItem.SCONTAINER_QTY ?? 0),
                    SAMPLING_DIFF_STATUS = IsDiffMore(diffItem.SAMPLING_SKU_QTY ?? 0, diffItem.SCONTAINER_QTY ?? 0) ? DifferenceState.Profit.ToString() : DifferenceState.Loss.ToString(),
                    OWNER_ID = diffItem.OWNER_ID,
                    SKU_ID = diffItem.SKU_ID,
                    SKU_NAME = diffItem.SKU_NAME,
                    SKU_BARCODE = string.Empty,
                    SAMPLING_DIFF_REASON = samplingDetailList.FirstOrDefault(p => p.OWNER_ID == diffItem.OWNER_ID && p.SKU_ID == diffItem.SKU_ID && p.PACK_ID == diffItem.PACK_ID && p.PACK_QTY == diffItem.PACK_QTY)?.SAMPLING_DIFF_REASON,
                };
                AutoFillModelData(taskDiff);
                taskDiffList.Add(taskDiff);

            }

            return taskDiffList;
        }

        /// <summary>
        /// 统一转换数量为正数
        /// </summary>
        private decimal GetDiffQty(decimal actQty, decimal orgQty)
        {
            // The sign is dropped here; `IsDiffMore` carries the direction as Profit or Loss.
            return Math.Abs(actQty - orgQty);
        }

        /// <summary>
        /// 判断是否超收
        /// </summary>
        private bool IsDiffMore(decimal actQty, decimal orgQty)
        {
            return actQty > orgQty;
        }

        /// <summary>
        /// 判断是否需要占用货位规则
        /// </summary>
        /// <param name="lpnModel"></param>
        /// <returns></returns>
        private bool IsNeedOccupy(lpn lpnModel)
        {
            // Any non-empty `LPN_UDF1`, even whitespace, counts as needing occupancy.
            return !string.IsNullOrEmpty(lpnModel.LPN_UDF1);
        }
        #endregion


        #region TQR	托盘上架确认
        /// <summary>
        /// 确认上架
        /// </summary>
        /// <param name="lpnId">托盘ID</param>
        /// <param name="suggestPTLoc">建议上架（目标）货位</param>
        /// <param name="actualPTLoc">实际上架（目标）货位</param>
        public void PutawayConfirm(string lpnId, string suggestPTLoc, string actualPTLoc)
        {
            //检查托盘在系统中是否存在
            var lpnModel = _repo.Get<lpn>(p => p.LPN_ID == lpnId, false);
            // All lookups and checks run before the transaction opens, so a failure here leaves
            // nothing to roll back.
            CheckLpnExists(lpnModel, lpnId);

            //检查建议货位是否存在
            var suggestLoc = _repo.Get<location>(p => p.LOC == suggestPTLoc, false);
            CheckLocExist(suggestLoc, suggestPTLoc);

            //检查实际上架（目标）货位是否存在
            var actLoc = _repo.Get<location>(p => p.LOC == actualPTLoc, false);

            // The actual location is checked for both existence and status, while the suggested
            // one is only checked for existence.
            CheckLocExist(actLoc, actualPTLoc);
            //是否系统货位
            CheckLocStatus(actLoc, actualPTLoc);

            // One processor serves every receipt below; `SetProcessData` must be called for a
            // receipt before that receipt's cancel, manual putaway or confirm calls.
            PutawayProcessor pp = _unity.Resolve<PutawayProcessor>();
            var putawayTaskDetailList =
                _repo.GetByQuery<putaway_task_detail>(p => p.LPN_ID == lpnId, true);
            string skuId = string.Empty;
            string ownerId = string.Empty;
            // Every repository change below is held by `_unitOfWork` and saved at the end, inside
            // this transaction.
            var trans = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                //任务存在 
                if (putawayTaskDetailList != null && putawayTaskDetailList.Any())
                {
                    // Only New or Processing details are confirmed. If none remain, the method
                    // returns before the commit step, so nothing is saved.
                    List<putaway_task_detail> waitingConfirmPutawayDetailList = putawayTaskDetailList
                        .Where(p => new List<int>() { PutawayStatus.New, PutawayStatus.Processing }.Contains(p.PT_STATUS_SC))
                        .ToList();
                    if (waitingConfirmPutawayDetailList == null || !waitingConfirmPutawayDetailList.Any())
                        return;

                    // The grid rule is decided from the first detail's SKU and owner, so a pallet
                    // with several SKUs is judged by its first line.
                    skuId = waitingConfirmPutawayDetailList.First().SKU_ID;
                    ownerId = waitingConfirmPutawayDetailList.First().OWNER_ID;


                    //实际上架（目标）货位与建议上架（目标）货位不相同：占用格子货位准备 
                    if (suggestPTLoc != actualPTLoc)
                    {
                        // Under the grid rule, the target must hold no inventory and its
                        // neighbouring cells are computed and checked before any stock moves.
                        if (IsNeedOccupyOrFree(ownerId, skuId))
                        {
                            CheckInvEmpty(actualPTLoc);
                            //计算格子
                            CalcRightLeftLoc(actLoc);
                            CheckRightLeftLocLegal(actLoc);
                        }

                        //校验接货区库存 - 调用部分回退
                        var dic =
                            waitingConfirmPutawayDetailList.GroupBy(p => p.RECEIPT_ID)
                                .ToDictionary(k => k.Key, v => v.ToList());
                        // For each receipt, the suggested putaway is cancelled and each putaway
                        // line is re-put to the actual location. The per-line sums are taken
                        // before `CancelPutaway`. For example, two details of line L1 with
                        // quantities 4 and 6 give one `ManualPutaway` of 10 for L1.
                        foreach (var key in dic.Keys)
                        {
                            pp.SetProcessData(key, false);
                            //取消预上架 - 取消接货区库存    
                            var ptLineIdSumQtyList=dic[key].GroupBy(p => p.PT_LINE_ID)
                                .ToDictionary(k => k.Key, v => v.ToList().Sum(p => p.PUTAWAY_QTY)).ToList();
                            pp.CancelPutaway(dic[key]);
                            //上架
                            foreach (var item in ptLineIdSumQtyList)
                            {
                                pp.ManualPutaway(item.Key, actualPTLoc, item.Value,null,suggestPTLoc);
                                //上架
                                pp.PutawayConfirm(new List<putaway_task_detail>() { pp.InsertPutawayTaskDetail });
                            }
                        }

                        // The suggested cell is released before the actual one is occupied.
                        // `OccupyFreeLoc` repeats the `IsNeedOccupyOrFree` check itself.
                        if (IsNeedOccupyOrFree(ownerId, skuId))
                        {
                            //建议货位释放格子
                            OccupyFreeLoc(suggestPTLoc, ownerId, skuId, false);
                            //实际上架占用格子货位
                            OccupyFreeLoc(actualPTLoc, ownerId, skuId, true);
                        }
                    }
                    else
                    {
                        // When the actual location equals the suggested one, the existing task
                        // details are confirmed per receipt as they are, and no grid cells change.
                        var dic =
                           waitingConfirmPutawayDetailList.GroupBy(p => p.RECEIPT_ID)
                               .ToDictionary(k => k.Key, v => v.ToList());
                        //上架
                        foreach (var key in dic.Keys)
                        {
                            pp.SetProcessData(key, false);
                            pp.PutawayConfirm(dic[key]);
                        }
                    }
                }
                else
                {
                    //任务不存在
                    var ptDetailList =
                        _repo.GetByQuery<putaway_detail>(p => p.LPN_ID == lpnId, true);
                    // Without putaway tasks, the pallet must have putaway details, otherwise a
                    // `BusinessException` is thrown.
                    CheckPutawayDetailExist(ptDetailList);

                    skuId = ptDetailList.First().SKU_ID;
                    ownerId = ptDetailList.First().OWNER_ID;

                    // In this branch, the target must be empty whether or not the grid rule
                    // applies, unlike the task branch.
                    CheckInvEmpty(actualPTLoc);
                    if (IsNeedOccupyOrFree(ownerId, skuId))
                    {
                        //计算格子
                        CalcRightLeftLoc(actLoc);
                        CheckRightLeftLocLegal(actLoc);
                    }
                
                    var dic =
                            ptDetailList.GroupBy(p => p.RECEIPT_ID)
                                .ToDictionary(k => k.Key, v => v.ToList());
                        foreach (var key in dic.Keys)
                        {
                            pp.SetProcessData(key, false);
                            foreach (var item in dic[key])
                            {
                                // Each detail line is put away with its full received quantity and
                                // an empty suggested location.
                                pp.ManualPutaway(item.LINE_ID, actualPTLoc, item.RECEIVED_QTY, null,"");
                                //上架
                                pp.PutawayConfirm(new List<putaway_task_detail>() { pp.InsertPutawayTaskDetail });
                            }
                        }

                        if (IsNeedOccupyOrFree(ownerId, skuId))
                        {
                          
                            //实际上架占用格子货位
                            OccupyFreeLoc(actualPTLoc, ownerId, skuId, true);
                        }
                   
                }

                // The unit of work is saved first, then the database transaction is committed.
                _unitOfWork.Commit(true);
                trans.Commit();
            }
            catch (Exception ex)
            {
                // The whole exception is serialized into the log before the cleanup.
                LogEx.LogInfo($"托盘上架异常{JsonConvert.SerializeObject(ex)}");
                try
                {
                    // Pending changes are discarded and the transaction is rolled back. A failure
                    // during this cleanup is only logged, and the original exception is still
                    // rethrown.
                    _unitOfWork.Reset();
                    trans.Rollback();
                }
                catch (Exception exre)
                {
                    LogEx.LogDebug(exre.Message);
                }
                throw ex;
            }


        }



        /// <summary>
        /// 检查上架明细是否存在
        /// </summary>
        /// <param name="putawayDetailList"></param>
        private void CheckPutawayDetailExist(List<putaway_detail> putawayDetailList)
        {
            // Null and empty lists are both treated as missing.
            if (putawayDetailList == null || !putawayDetailList.Any())
            {
                throw new BusinessException(R("未查询到符合条件的上架明细,请检查!"));
            }
        }
        /// <summary>
        /// 判断是否需要占用货位规则
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public bool IsNeedOccupyOrFree(string ownerId, string skuId)
        {
            // The SKU is looked up by owner and SKU ID; if no row exists, `skuModel` is null and
            // reading `FENCE_PSC` throws.
            var skuModel = _repo.Get<sku>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId, false);
            // Returns true only when the SKU has a `FENCE_PSC` value and that value's `LPN_TYPE`
            // code detail has a non-empty `SCD_UDF1`.
            if (string.IsNullOrEmpty(skuModel.FENCE_PSC))
                return false;
            var lpnType = new SysCodeSetting(SysCodeSetting.LPN_TYPE, _unity);
             var lpnTypeDetail = lpnType.GetDetail(skuModel.FENCE_PSC);
            if (lpnTypeDetail == null || string.IsNullOrEmpty(lpnTypeDetail.SCD_UDF1))
                return false;
            return true;
        }
        /// <summary>
        /// 占用格子货位规则
        /// </summary>
        /// <param name="currentLoc"></param>
        public void OccupyFreeLoc(string currentLoc, string ownerId, string skuId, bool IsOccupy)
        {
            //判断是否需要占用货位
            if (!IsNeedOccupyOrFree(ownerId, skuId))
                return;

            //判断该输入货位上架规则判断
            var locCurrent = _repo.Get<location>(p => p.LOC == currentLoc, false);
            // A location with no `COLUMN` value is skipped silently, with no error and no change.
            if (string.IsNullOrEmpty(locCurrent.COLUMN))
                return;

            //排序
            List<location> locColoumns =
                _repo.GetByQuery<location>(p => p.LOCATION_UDF1 == locCurrent.LOCATION_UDF1, true);
            // When occupying, only Available and active cells are candidates; when releasing,
            // every cell in the group is kept.
            if (IsOccupy)
            {
                locColoumns =
                    locColoumns.Where(p => p.STATUS == LocationStatus.Available.ToString() && p.IS_ACTIVE == "Y")
                        .ToList();
            }

            // Cells are ordered by their column as an integer, and `Convert.ToInt32` throws if a
            // column is not numeric.
            var locColoumnIndexs = locColoumns.OrderBy(p => Convert.ToInt32(p.COLUMN)).ToArray();
            // If `locCurrent` is not in the array, `IndexOf` gives -1, so the right neighbour
            // becomes the first element and there is no left neighbour.
            int index = Array.IndexOf(locColoumnIndexs, locCurrent);
            //右边货位
            location locRightModel = locColoumnIndexs.Length - 1 > index
                ? locColoumnIndexs[index + 1]
                : null;
            //左边货位
            location locLeftModel = index > 0 ? locColoumnIndexs[index - 1] : null;
            // Occupying looks for an Available neighbour to set to Disable; releasing looks for a
            // Disable neighbour to set back to Available.
            string searchLocStatus = IsOccupy
                ? LocationStatus.Available.ToString()
                : LocationStatus.Disable.ToString();
            string updateLocStatus = IsOccupy
                ? LocationStatus.Disable.ToString()
                : LocationStatus.Available.ToString();
            //查看右边货位库存数量
            if (locRightModel != null)
            {
                // The right neighbour is tried first. The first neighbour with the wanted status
                // and zero or less stock is updated and the method returns, so at most one cell
                // changes.
                var rightLocQty = _repo
                    .GetByQuery<inv_sku_loc>(p => p.LOC == locRightModel.LOC, true)
                    .Sum(q => q.INV_QTY);
                if (locRightModel.STATUS == searchLocStatus && rightLocQty <= 0)
                {
                    UpdateLocationStatus(locRightModel, updateLocStatus);
                    return;
                }
            }

            if (locLeftModel != null)
            {
                var leftLocQty = _repo.GetByQuery<inv_sku_loc>(p => p.LOC == locLeftModel.LOC, true)
                    .Sum(q => q.INV_QTY);
                if (locLeftModel.STATUS == searchLocStatus && leftLocQty <= 0)
                {
                    UpdateLocationStatus(locLeftModel, updateLocStatus);
                    return;
                }
            }

            // If neither neighbour qualifies, an exception is thrown; in `PutawayConfirm` this
            // reaches the catch block and the rollback.
            string noticeMeg = IsOccupy ? "占用" : "释放";
            throw new BusinessException(R("货位[" + locCurrent.LOC + "]格子[" + locCurrent.LOCATION_UDF1 + "]" + noticeMeg + "货位失败,请检查!"));

        }

        /// <summary>Sets the location's status and saves it in the caller's unit of work.</summary>
        private void UpdateLocationStatus(location locModel, string status)
        {
            locModel.STATUS = status;
            AutoFillModelData(locModel);
            _repo.Update(locModel);
        }

        /// <summary>
        /// 生成新的上架任务，主要是修改目标货位
        /// </summary>
        /// <param name="waitingConfirmPutawayDetailList">要确认的预上架任务明细</param>
        /// <param name="actualPTLoc">实际上架（目标）货位</param>
        private List<putaway_task_detail> OrgnizationNewPutawayTask(List<putaway_task_detail> waitingConfirmPutawayDetailList, string actualPTLoc)
        {
            List<putaway_task_detail> result = new List<putaway_task_detail>();

            foreach (var waitingConfirmItem in waitingConfirmPutawayDetailList)
            {
                // Each source detail is copied through the edit DTO into a new entity, so the
                // source list itself is left unchanged.
                var item = new putaway_task_detail();
                var dto = new PutawayTaskDetailEditDTO();
                WmsAutoMapper.Mapper.Map(waitingConfirmItem, dto);
                WmsAutoMapper.Mapper.Map(dto, item);
                // Both the target and the suggested location become the actual location, so the
                // new task no longer points at the old suggestion.
                item.TO_LOC = actualPTLoc;
                //建议货位
                item.SUGGEST_LOC = actualPTLoc;
                result.Add(item);
            }
            return result;
        }

        #endregion
    }
}
