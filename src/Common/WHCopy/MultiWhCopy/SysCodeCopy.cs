/*
 * Copies system code types and their active detail entries from the current warehouse to each
 * target warehouse. Copy loads, once up front, the source sys_code headers whose SYS_CODE_TYPE was
 * requested and whose IS_NEW is Y, along with their active sys_code_detail rows. For every target
 * it opens a child container and reads the target headers of those types plus the target's active
 * details. OrgnizationInsertUpdateData sorts everything into four lists: headers to insert,
 * headers to update, details to insert and details to update. The four lists are written and
 * committed per target, and each target gets its own SyncResult so failures stay separate.
 */
using SCM.RoleManage.DTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Newtonsoft.Json;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 系统编码表
    /// </summary>
    public class SysCodeCopy : WhCopyBase, ICopy
    {
        /// <summary>
        /// Requested SYS_CODE_TYPE values; they select whole code types, not single codes.
        /// </summary>
        private List<string> idList = null;
        public SysCodeCopy(string currentWhGid, List<string> toWhGidList, List<string> ids) : base(currentWhGid, toWhGidList)
        {
            this.idList = ids;
        }
        public List<SyncResult> Copy()
        {
            // If no target warehouse was found at all, the whole call throws; a single missing
            // target is handled per target below.
            if (this.whList == null || !whList.Any())
            {
                throw new BusinessException($"根据仓库ID[{string.Join(",", this.toWhIdsList)}]未查询到符合条件的目标仓库".R());
            }
            // This local holds the source repository and hides the fromUnity field for the rest of
            // the method.
            var fromUnity = this.fromUnity.Resolve<CrudRepositoryBase>();
            // Only headers whose IS_NEW is exactly Y are copied; a requested type whose header is
            // N, empty or null is left out, and its details are never loaded.
            List<sys_code> fromDataList = fromUnity.GetByQuery<SCM.WMS7.Model.Models.sys_code>(p => this.idList.Contains(p.SYS_CODE_TYPE) && !string.IsNullOrEmpty(p.IS_NEW) && p.IS_NEW == "Y", true, true);
            if (fromDataList == null || !fromDataList.Any())
            {
                // When nothing qualifies, the call returns one failed result without DATA_ID
                // rather than one result per target.
                return new List<SyncResult>() {
                    new SyncResult {
                       IS_OK = "N",
                       ERROR_MSG = $"未查询到来源仓库[{this.cuttentWhGid}]符合条件[允许新增]的数据".R()
                    }
                };
            }
            var sysCodeTypesFrom = fromDataList.Select(p => p.SYS_CODE_TYPE).Distinct().ToList();
            // Source details are loaded once for all targets and limited to IS_ACTIVE Y, so
            // inactive codes are never copied.
            var fromDetails = fromUnity.GetByQuery<sys_code_detail>(p => sysCodeTypesFrom.Contains(p.SYS_CODE_TYPE) && p.IS_ACTIVE.Equals("Y"), true, false);

            var result = new List<SyncResult>();
            foreach (var toWhId in this.toWhIdsList)
            {
                SyncResult syncResult = new SyncResult { IS_OK = "N" };

                try
                {
                    // A target matches on either WH_GID or WH_ID; a miss throws into the catch
                    // below and fails only this target.
                    var toWh = whList.FirstOrDefault(p => p.WH_GID == toWhId || p.WH_ID == toWhId);
                    if (toWh == null)
                    {
                        throw new BusinessException($"仓库[{toWhId}]不存在或已删除".R());
                    }
                    using (var sm = UnityTool.GetCreateChildContainer(toWhId))
                    {
                        var toWorkContext = sm.WorkContext as IWmsWorkContext;
                        var toUnity = toWorkContext.Resolve<CrudRepositoryBase>();
                        var toDbContext = toWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        // With EF Core's automatic change detection off, rows are saved only
                        // through the explicit BatchInsert and Update calls that follow.
                        toDbContext.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                        var toDataList = this.GetToWhData<SCM.WMS7.Model.Models.sys_code>(toWorkContext, fromDataList.Select(p => p.SYS_CODE_TYPE).Distinct().ToArray(), this.GetPrpertyInfo<SCM.WMS7.Model.Models.sys_code>("SYS_CODE_TYPE"));
                        // Existing target details are loaded for every type the target already has,
                        // so source details are matched against them.
                        var sysCodeTypes = toDataList.Select(p => p.SYS_CODE_TYPE).Distinct().ToList();
                        // Only active target details are loaded, so an inactive target detail with
                        // the same SYS_CODE is not found, and the source detail is queued for
                        // insert instead of update.
                        var toDetails = toUnity.GetByQuery<sys_code_detail>(p => sysCodeTypes.Contains(p.SYS_CODE_TYPE) && p.IS_ACTIVE.Equals("Y"), true, false);
                        var insertOrUpdateData = this.OrgnizationInsertUpdateData(fromDataList, fromDetails, toDataList, toDetails, toWhId);
                        // Headers are written before details, and the single Commit below saves
                        // all four lists for this target.
                        if (insertOrUpdateData.Item1 != null && insertOrUpdateData.Item1.Any())
                        {
                            toUnity.BatchInsert(insertOrUpdateData.Item1.ToArray());
                        }
                        if (insertOrUpdateData.Item2 != null && insertOrUpdateData.Item2.Any())
                        {
                            foreach (var item in insertOrUpdateData.Item2)
                            {
                                toUnity.Update(item);
                            }
                        }

                        if (insertOrUpdateData.Item3 != null && insertOrUpdateData.Item3.Any())
                        {
                            toUnity.BatchInsert(insertOrUpdateData.Item3.ToArray());
                        }
                        if (insertOrUpdateData.Item4 != null && insertOrUpdateData.Item4.Any())
                        {
                            foreach (var item in insertOrUpdateData.Item4)
                            {
                                toUnity.Update(item);
                            }
                        }
                        // An exception from any write or from Commit skips the success stamp, so
                        // IS_OK stays N for this target.
                        toDbContext.Commit(true);

                        // 操作成功
                        syncResult.IS_OK = "Y";
                        syncResult.DATA_ID = toWhId;

                    }

                }
                catch (Exception ex)
                {
                    syncResult.ERROR_MSG = $"仓库[{toWhId}]复制失败,失败原因:{ex.Message}".R();
                    LogEx.LogInfo($"[sys_code]从仓库[{this.cuttentWhGid}]复制到{toWhId}异常:{JsonConvert.SerializeObject(ex)}".R());
                }
                result.Add(syncResult);
            }
            return result;
        }
        /// <summary>
        /// Returns Item1 as headers to insert, Item2 as target headers to update, Item3 as details
        /// to insert and Item4 as target details to update. Example: source type A has active
        /// details X and Y, the target has A with X only, and source type B is missing from the
        /// target. A and X go to the update lists, Y goes to the detail inserts, and B with all its
        /// active source details goes to the insert lists.
        /// </summary>
        private Tuple<List<sys_code>, List<sys_code>, List<sys_code_detail>, List<sys_code_detail>> OrgnizationInsertUpdateData(List<sys_code> fromDataList, List<sys_code_detail> existFromDetails, List<sys_code> existsToList, List<sys_code_detail> existToDetails, string toWhId)
        {
            var insertList = new List<sys_code>();
            var updateList = new List<sys_code>();
            var insertListDetails = new List<sys_code_detail>();
            var updateListDetails = new List<sys_code_detail>();

            foreach (var item in fromDataList)
            {
                // The header's update stamp is set first; for an existing target it is later
                // copied onto that row and its updated details, so they share one stamp.
                item.UPDATED_BY = this.LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                // A null existsToList makes every source header new.
                var existsTarget = existsToList?.FirstOrDefault(p => p.SYS_CODE_TYPE == item.SYS_CODE_TYPE);
                if (existsTarget == null)
                {
                    item.CREATED_BY = this.LoginUser.UserID;
                    item.CREATED_DATE = DateTime.Now;
                    insertList.Add(item);

                    // For a new type, every active source detail of that type is inserted with
                    // fresh create and update stamps and is never compared with the target.
                    var existFromDetailsbyNewType = existFromDetails.Where<sys_code_detail>(p => p.SYS_CODE_TYPE == item.SYS_CODE_TYPE).ToList();
                    if (existFromDetailsbyNewType != null && existFromDetailsbyNewType.Any())
                    {
                        foreach (var d in existFromDetailsbyNewType)
                        {
                            d.CREATED_BY = this.LoginUser.UserID;
                            d.CREATED_DATE = DateTime.Now;
                            d.UPDATED_BY = this.LoginUser.UserID;
                            d.UPDATED_DATE = DateTime.Now;
                            insertListDetails.Add(d);
                        }
                    }
                    continue;
                }
                #region 修改
                // The target header's creation stamp is saved here and restored after mapping,
                // because the DTO mapping may overwrite it.
                string createdBy = existsTarget.CREATED_BY;
                DateTime? createdDate = existsTarget.CREATED_DATE;

                #region 值复制
                // Mapping through SysCodeEditDTO limits the copied fields to what that DTO carries
                // and changes the tracked target row in place.
                var updateDTO = new SysCodeEditDTO();
                WmsAutoMapper.Mapper.Map(item, updateDTO);
                WmsAutoMapper.Mapper.Map(updateDTO, existsTarget);
                // 恢复值不复制
                existsTarget.CREATED_BY = createdBy;
                existsTarget.CREATED_DATE = createdDate;

                existsTarget.UPDATED_BY = item.UPDATED_BY;
                existsTarget.UPDATED_DATE = item.UPDATED_DATE;
                #endregion

                updateList.Add(existsTarget);
                //细项修改
                var existFromDetailsbyType = existFromDetails.Where<sys_code_detail>(p => p.SYS_CODE_TYPE == item.SYS_CODE_TYPE).ToList();
                if (existFromDetailsbyType != null && existFromDetailsbyType.Any())
                {
                    var existToDetailsbyType = existToDetails.Where<sys_code_detail>(p => p.SYS_CODE_TYPE == item.SYS_CODE_TYPE).ToList();
                    // Target details are matched within this type by SYS_CODE; target details with
                    // no active source counterpart are neither changed nor deleted.
                    foreach (var updateDetailItem in existFromDetailsbyType)
                    {
                        var existsDetailTarget = existToDetailsbyType.FirstOrDefault(p => p.SYS_CODE_TYPE == updateDetailItem.SYS_CODE_TYPE && p.SYS_CODE == updateDetailItem.SYS_CODE);
                        if (existsDetailTarget == null)
                        {
                            updateDetailItem.CREATED_BY = this.LoginUser.UserID;
                            updateDetailItem.CREATED_DATE = DateTime.Now;
                            updateDetailItem.UPDATED_BY = this.LoginUser.UserID;
                            updateDetailItem.UPDATED_DATE = DateTime.Now;
                            insertListDetails.Add(updateDetailItem);
                            continue;
                        }
                        existsDetailTarget.UPDATED_BY = this.LoginUser.UserID;
                        existsDetailTarget.UPDATED_DATE = DateTime.Now;
                        string createdByDetail = existsDetailTarget.CREATED_BY;
                        DateTime? createdDateDetail = existsDetailTarget.CREATED_DATE;

                        #region 值复制
                        var updateDetailDTO = new SysCodeDetailEditDTO();
                        WmsAutoMapper.Mapper.Map(updateDetailItem, updateDetailDTO);
                        WmsAutoMapper.Mapper.Map(updateDetailDTO, existsDetailTarget);
                        // 恢复值不复制
                        existsDetailTarget.CREATED_BY = createdByDetail;
                        existsDetailTarget.CREATED_DATE = createdDateDetail;
                        // Updated details end with the header's update stamp, which replaces the
                        // stamp set before mapping.
                        existsDetailTarget.UPDATED_BY = item.UPDATED_BY;
                        existsDetailTarget.UPDATED_DATE = item.UPDATED_DATE;
                        #endregion
                        updateListDetails.Add(existsDetailTarget);
                    }
                }
                #endregion
            }

            return new Tuple<List<sys_code>, List<sys_code>, List<sys_code_detail>, List<sys_code_detail>>(insertList, updateList, insertListDetails, updateListDetails);
        }
    }
}
