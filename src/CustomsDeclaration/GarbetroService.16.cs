using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.UserAuthority;
using SCM.WMS7.Service.Common.UserLisence;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.BaseService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CustomAttribute;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.SpecificationEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Internal.Net;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关rest service
    /// </summary>
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 补货拆包/箱查询接口

        public LpnUnderawayTaskDTO SearchLpnReplenishmentTask(System.String lpn)
        {
            var status = ReplenishmentStatus.Get.ToString();
            // Only rows that are in Get status, counted in case UOM and not yet printed (IS_PRINT
            // empty or "N") qualify.
            var query = _repo.GetQueryableByQuery<v_replenishment_by_user>(
                n => n.FROM_LPN_ID == lpn && n.REPLENISHMENT_STATUS_SC == status && n.UOM_ID == n.CASE_UOM_ID && (String.IsNullOrEmpty(n.IS_PRINT) || n.IS_PRINT == "N")
            );

            //队列
            List<IQueryable<v_replenishment_by_user>> queryRes = new List<IQueryable<v_replenishment_by_user>>();

            //用户授权
            if (IsUseUserAuth)
            {
                // Owner authority narrows the query before the licence manager splits it.
                var ownerAuthorityManager = _unity.Resolve<UserAuthorityManager>();
                ownerAuthorityManager.AddOwnerAuthority();
                query = ownerAuthorityManager.Append(query);
            }
            if (UserLisenseOption != null)
            {
                var userLisenseMng = _unity.Resolve<UserLisenseManager>();
                userLisenseMng.NoLocConvert()
                    .Init(UserLisenseOption.Type);
                userLisenseMng.SetOptions(UserLisenseOption);
                userLisenseMng.CheckUserLisence();
                userLisenseMng.SetCheckUserAreaAuth();
                queryRes.AddRange(userLisenseMng.AppendByQuery(query));
            }

            // queryRes only gets entries when UserLisenseOption is set. The first query that has
            // rows and a non-empty original id decides the result.
            foreach (var item in queryRes)
            {
                var itemList = item.ToList();
                if (itemList.Count <= 0)
                {
                    continue;
                }

                var orgReplenishmentId = itemList.First().ORIGINAL_REPLENISHMENT_ID;
                if (String.IsNullOrEmpty(orgReplenishmentId))
                {
                    continue;
                }

                replenishment result = _repo.Get<replenishment>(n => n.REPLENISHMENT_ID == orgReplenishmentId, false);
                if (result == null)
                {
                    // A missing replenishment ends the search with null, and the remaining queries
                    // are not tried.
                    return null;
                }

                return new LpnUnderawayTaskDTO()
                {
                    REPLENISHMENT_ID = result.REPLENISHMENT_ID,
                    OWNER_ID = result.OWNER_ID,
                    SKU_ID = result.SKU_ID,
                    SKU_NAME = result.SKU_NAME,
                    PACK_ID = result.PACK_ID,
                    PACK_QTY = result.PACK_QTY.GetValueOrDefault(),
                    TASK_QTY = result.REP_TASK_QTY.GetValueOrDefault(),
                    EA_UOM_ID = result.EA_UOM_ID,
                    UOM_ID = result.UOM_ID,
                };
            }

            // This point is reached only when every query was empty or had no original id. More
            // than one such query raises an error that names the lpn.
            if (queryRes.Count > 1)
            {
                throw new BusinessException(String.Format(C.R("CustomsDeclaration_000051"), lpn));
            }
            if (queryRes.Count == 0)
            {
                return null;
            }

            var orgRes = queryRes.First().ToList();
            if (orgRes.Count > 0)
            {
                // Unlike the loop above, this lookup uses the row's own REPLENISHMENT_ID.
                var orgReplenishmentId = orgRes.First().REPLENISHMENT_ID;
                if (String.IsNullOrEmpty(orgReplenishmentId))
                {
                    return null;
                }

                replenishment result = _repo.Get<replenishment>(n => n.REPLENISHMENT_ID == orgReplenishmentId, false);
                if (result == null)
                {
                    return null;
                }

                return new LpnUnderawayTaskDTO()
                {
                    REPLENISHMENT_ID = result.REPLENISHMENT_ID,
                    OWNER_ID = result.OWNER_ID,
                    SKU_ID = result.SKU_ID,
                    SKU_NAME = result.SKU_NAME,
                    PACK_ID = result.PACK_ID,
                    PACK_QTY = result.PACK_QTY.GetValueOrDefault(),
                    TASK_QTY = result.REP_TASK_QTY.GetValueOrDefault(),
                    EA_UOM_ID = result.EA_UOM_ID,
                    UOM_ID = result.UOM_ID,
                };
            }

            return null;
        }

        #endregion

        #region 特定场景作业相关

        /// <summary>
        /// 查询外部拣货的新增箱号/件数SKU信息
        /// </summary>
        /// <param name="taskId">拣货任务号</param>
        /// <returns>新增箱号/件数SKU信息</returns>
        public object SearchNewSkuTaskInfo(System.String taskId)
        {
            // PICK_TASK_TYPE is stored as the enum ordinal in text form, so the filter compares
            // against that string.
            int val = WavePickTaskMode.外部拣货_追加标签.Ordinal();
            string pickTaskType = val.ToString();
            var task = _repo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_ID == taskId && n.PICK_TASK_TYPE == pickTaskType).FirstOrDefault();
            if (task == null)
            {
                return null;
            }

            var taskDetails = _repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId);
            // Detail rows with the same SKU, location and pack are merged, and their picked
            // quantities are summed.
            var taskDetailsWithKeyGroup = taskDetails.GroupBy(n => new { n.SKU_ID, n.SKU_NAME, n.PICK_LOC, n.PACK_ID, n.PACK_QTY }).Select(n => new
            {
                n.Key.SKU_ID,
                n.Key.SKU_NAME,
                n.Key.PICK_LOC,
                n.Key.PACK_ID,
                n.Key.PACK_QTY,
                PICKED_QTY = n.Sum(m => m.PICKED_QTY)
            });

            var groupResult = taskDetailsWithKeyGroup.ToList();
            if (groupResult.Count == 0)
            {
                return null;
            }

            var locIds = groupResult.Select(n => n.PICK_LOC).Distinct().ToList();
            // ToDictionary throws if two location rows share the same LOC.
            var locDic = _repo.GetQueryableByQuery<location>(n => locIds.Contains(n.LOC))
                .Select(n => new { n.LOC, n.PK_LOGICAL_LOC }).ToArray().ToDictionary(n => n.LOC, n => {
                    int logicalLoc = 0;
                    if (!int.TryParse(n.PK_LOGICAL_LOC, out logicalLoc))
                    {
                        // A null or non-numeric PK_LOGICAL_LOC maps to int.MaxValue, so those
                        // locations sort after every numbered one.
                        return int.MaxValue;
                    }
                    return logicalLoc;
                });

            // Rows are ordered by the numeric logical location first, then by location code and
            // SKU, so the list follows the pick route.
            groupResult = groupResult.Sort("PICK_LOC", locDic).ThenBy(n => n.PICK_LOC).ThenBy(n => n.SKU_ID).ToList();

            var result = groupResult
                .Select(n =>
                {
                    // A null or zero PACK_QTY is treated as 1, so the division cannot fail; every
                    // piece then counts as a full case.
                    decimal packQty = decimal.One;
                    if (n.PACK_QTY.GetValueOrDefault() > 0)
                    {
                        packQty = n.PACK_QTY.Value;
                    }
                    return new
                    {
                        SKU_ID = n.SKU_ID,
                        SKU_NAME = n.SKU_NAME,
                        PICK_LOC = n.PICK_LOC,
                        PACK_ID = n.PACK_ID,
                        PACK_QTY = n.PACK_QTY,
                        CASE_QTY = Math.Floor(n.PICKED_QTY.GetValueOrDefault() / packQty),
                        PIECE_QTY = n.PICKED_QTY % packQty
                    };
                })
                .ToArray();

            return new
            {
                TASK_ID = task.TASK_ID,
                TASK_DETAIL_COUNT = result.Sum(n => n.CASE_QTY + (n.PIECE_QTY.GetValueOrDefault() > 0 ? 1 : 0)),
                SKU_INFO = result
            };
        }

        #endregion

        #region AS/RS托盘出库
        public SyncResult WholePalletOutBoundFinish(WcsReplenishmentConfirmDTO param)
        {
            using var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                if (param == null)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000034"));
                }
                // Only the PK/OA combination is accepted. Anything else is rejected with the task
                // id.
                if (param.Wavedtlid != "PK" || param.Optype != "OA")
                {
                    throw new BusinessException(param.ID + C.R("CustomsDeclaration_000053"));
                }

                var task = _repo.GetByID<wave_pick_task>(param.ID);
                if (task == null)
                {
                    throw new BusinessException(param.ID + C.R("CustomsDeclaration_000054"));
                }

                // The WCS error code is saved on the task whatever its value.
                task.WAVE_PICK_TASK_UDF10 = param.Errorcode;
                _repo.Update(task);

                // Only error code "02" writes an event log entry.
                if (param.Errorcode == "02")
                {
                    //发送邮件
                    var taskDTO = AutoMapperTool.Map<wave_pick_task, WavePickTaskEditDTO>(task);
                    MessageTool.SaveEventLog("WMS", C.R("AS/RS整托出库异常"), JsonConvert.JsonSerializer(taskDTO), LoginUser, UserSSID, null, null, null, null);
                }


                // Pending changes are saved through the unit of work before the explicit
                // transaction commits, so both fall under the same rollback.
                _unitofWork.Commit(true);

                tran.Commit();
            }
            catch (Exception ex)
            {
                // Any failure, including a null param, rolls back the task update and the log
                // entry together.
                tran.Rollback();
                LogEx.LogError(ex);
                // Exceptions are not rethrown. The caller gets IS_OK "N" with the message, and
                // param?.ID covers a null param.
                return new SyncResult() { IS_OK = "N", DATA_ID = param?.ID, ERROR_MSG = ex.Message };
            }
            return new SyncResult() { IS_OK = "Y", DATA_ID = param.ID };
        }
        #endregion
    }
}
