/*
 * Copies the billing_entity rows named by the given ids from the source warehouse into each target
 * warehouse. Rows missing at a target are inserted, and rows already there are updated. Copy loads
 * the source rows once. For each target it opens a child container and reads the existing rows by
 * BILLING_ENTITY_ID through GetToWhData. OrgnizationInsertUpdateData then splits the source rows
 * into insert and update lists, which are written and committed. Each target yields its own
 * SyncResult, and because an exception is caught per target, later targets still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using WmsAutoMapper;
using static Quantum.FrameWorkCore.WebUI.C;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 结算实体主档
    /// </summary>
    public class BillingEntityCopy : WhCopyBase, ICopy
    {
        /// <summary>
        /// Keys matched against BILLING_ENTITY_ID of the source rows; stored as passed in, without
        /// de-duplication.
        /// </summary>
        List<string> idList;
        #region 构造函数
        public BillingEntityCopy(string currentWhGid, List<string> toWhGidList, List<string> ids) : base(currentWhGid, toWhGidList)
        {
            idList = ids;
        }
        #endregion
        /// <summary>
        /// 数据复制
        /// </summary>
        public List<SyncResult> Copy()
        {
            #region  验证传入的ID是否合法

            // whList is filled by the base constructor with target configs matching by WH_ID or
            // WH_GID; when none match, the whole call throws rather than returning per-target
            // results.
            if (whList == null || !whList.Any())
            {
                throw new BusinessException($"根据仓库ID[{string.Join(",", toWhIdsList)}]未查询到符合条件的目标仓库".R());
            }

            #endregion

            //根据传入的ID从来源获取数据
            var list = fromUnity.Resolve<CrudRepositoryBase>().GetByQuery<billing_entity>(p => this.idList.Contains(p.BILLING_ENTITY_ID), true, true);

            // With no source rows, a single failed result is returned instead of one per target,
            // and no target is touched.
            if (list == null || !list.Any())
            {
                return new List<SyncResult>()
                {
                    new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = $"未查询到来源仓库[{cuttentWhGid}]数据".R()
                    }
                };
            }

            var result = new List<SyncResult>();


            // Iterates the requested ids, not the matched configs, so an id with no config fails
            // inside the try below and still produces a result.
            foreach (var toWhId in this.toWhIdsList)
            {
                // Starts as failed so that any exception before the final assignments leaves the
                // target marked "N".
                var itemResult = new SyncResult()
                {
                    IS_OK = "N"
                };

                try
                {
                    //验证目标仓库是否存在
                    var toWH = whList.FirstOrDefault(p => p.WH_GID == toWhId || p.WH_ID == toWhId);
                    if (toWH == null)
                    {
                        throw new BusinessException($"仓库[{toWhId}]不存在或已删除".R());
                    }

                    #region 目标WH 复制
                    // Each target gets its own child container, disposed when the block ends, so
                    // its repository and unit of work are separate from the source's.
                    using (var toUnity = UnityTool.GetCreateChildContainer(toWhId))
                    {
                        var toWorkContext = toUnity.WorkContext as IWmsWorkContext;
                        var toCrud = toWorkContext.Resolve<CrudRepositoryBase>();

                        var toDBContext = toWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        // Disabling automatic change detection avoids scanning every tracked
                        // entity on each tracker call during this batch.
                        toDBContext.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

                        // Distinct keys are looked up in groups of 200; e.g. 450 ids become three
                        // queries of 200, 200 and 50.
                        var toData = GetToWhData<billing_entity>(toWorkContext, list.Select(p => p.BILLING_ENTITY_ID).Distinct().ToArray(), GetPrpertyInfo<billing_entity>("BILLING_ENTITY_ID"));
                        var operateResult = OrgnizationInsertUpdateData(list, toData, toWhId);
                        // Inserts go out as one batch, while updates are issued row by row on the
                        // target's own tracked instances.
                        if (operateResult.Item1 != null && operateResult.Item1.Any())
                        {
                            toCrud.BatchInsert(operateResult.Item1.ToArray());
                        }
                        if (operateResult.Item2 != null && operateResult.Item2.Any())
                        {
                            foreach (var item in operateResult.Item2)
                            {
                                toCrud.Update(item);
                            }
                        }

                        // One commit per target; if it throws, the assignments below are skipped
                        // and the result stays "N".
                        toDBContext.Commit(true);
                        itemResult.IS_OK = "Y";
                        itemResult.DATA_ID = toWhId;
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // The user-facing message carries only ex.Message, while the log line below
                    // records the whole serialized exception.
                    itemResult.ERROR_MSG = $"仓库[{toWhId}]复制失败,失败原因:{ex.Message}".R();
                    LogEx.LogInfo(($"[billing_entity]从仓库[{cuttentWhGid}]复制到{toWhId}异常:" + JsonConvert.SerializeObject(ex)).R());
                }

                // One result per entry of toWhIdsList, in request order, duplicates included.
                result.Add(itemResult);
            }

            return result;
        }
        /// <summary>
        /// 组织新增、更新数据
        /// </summary>
        /// <param name="fromDataList"></param>
        /// <param name="existsToList"></param>
        /// <param name="toWhId"></param>
        /// <returns></returns>
        Tuple<List<billing_entity>, List<billing_entity>> OrgnizationInsertUpdateData(List<billing_entity> fromDataList, List<billing_entity> existsToList, string toWhId)
        {
            // Item1 of the returned tuple holds the source rows to insert, and Item2 holds
            // existing target rows to update; e.g. source ids A,B with B already at the target
            // gives inserts [A] and updates [target B].
            var insertList = new List<billing_entity>();
            var updateList = new List<billing_entity>();

            foreach (var item in fromDataList)
            {
                // This mutates the source entity itself, so on each target pass the WH_ID and
                // audit fields are overwritten again.
                item.WH_ID = toWhId;

                item.UPDATED_BY = LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                // Matching is by BILLING_ENTITY_ID alone; a null existsToList makes every row an
                // insert.
                var exists = existsToList?.FirstOrDefault(p => p.BILLING_ENTITY_ID == item.BILLING_ENTITY_ID);

                if (exists == null)
                {
                    item.CREATED_BY = LoginUser.UserID;
                    item.CREATED_DATE = DateTime.Now;
                    insertList.Add(item);
                }
                else
                {
                    // Copying the target's creation stamps onto the source item keeps them intact
                    // if the mapping below carries these fields.
                    item.CREATED_BY = exists.CREATED_BY;
                    item.CREATED_DATE = exists.CREATED_DATE;

                    // Saved again because the DTO round trip may overwrite the creation fields on
                    // the target row; they are restored afterwards.
                    var createBy = exists.CREATED_BY;
                    var createDate = exists.CREATED_DATE;

                    // Round-tripping through BillingEntityEditDTO copies onto the tracked target
                    // row only the fields the mapper configuration maps both ways; other fields
                    // keep the target's values.
                    var editDto = new BillingEntityEditDTO();
                    WmsAutoMapper.Mapper.Map(item, editDto);
                    WmsAutoMapper.Mapper.Map(editDto, exists);

                    exists.CREATED_BY = createBy;
                    exists.CREATED_DATE = createDate;

                    // The target's loaded instance is queued, not the source item, so the update
                    // goes through the target context's own entity.
                    updateList.Add(exists);
                }
            }

            return new Tuple<List<billing_entity>, List<billing_entity>>(insertList, updateList);
        }
    }
}
