/*
 * Copies selected payment_mode rows from the current warehouse into each requested target
 * warehouse. Copy loads the source rows once by PAYMENT_MODE_ID. For every target it opens a child
 * container and reads the target rows with those IDs. OrgnizationInsertUpdateData then splits the
 * source into new rows to insert and existing target rows to overwrite. Each target is committed
 * on its own and gets its own SyncResult, so a failing target does not stop the rest.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 付款方式
    /// </summary>
    public class PaymentModeCopy : WhCopyBase, ICopy
    {
        /// <summary>
        /// Requested PAYMENT_MODE_ID values; only source rows whose ID is in this list are copied.
        /// </summary>
        private List<string> idList = null;
        public PaymentModeCopy(string currentWhGid, List<string> toWhGidList, List<string> ids) : base(currentWhGid, toWhGidList)
        {
            this.idList = ids;
        }

        /// <summary>
        /// Copies the payment modes into every target warehouse (insert new, update existing by
        /// PAYMENT_MODE_ID); one result per target, a failing target does not stop the others.
        /// </summary>
        public List<SyncResult> Copy()
        {
            // If no target warehouse was found, the whole call throws instead of returning
            // per-target results.
            if (whList == null || !whList.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"根据仓库ID[{string.Join(",", toWhIdsList)}]未查询到符合条件的目标仓库".R());
            }
            var list = fromUnity.Resolve<CrudRepositoryBase>().GetByQuery<payment_mode>(p => this.idList.Contains(p.PAYMENT_MODE_ID), true, true);
            if (list == null || !list.Any())
            {
                // With no source rows the call returns a single failed result without DATA_ID, not
                // one result per target.
                return new List<SyncResult>() { new SyncResult() { IS_OK = "N", ERROR_MSG = $"未查询到来源仓库[{cuttentWhGid}]数据".R() } };
            }
            var result = new List<SyncResult>();
            foreach (var toWhId in this.toWhIdsList)
            {
                var itemResult = new SyncResult() { IS_OK = "N" };
                try
                {
                    // A target is accepted if it matches either the GID or the ID of a found
                    // warehouse; otherwise the throw is caught below and fails only this target.
                    if (!whList.Any(p => p.WH_GID == toWhId || p.WH_ID == toWhId))
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"仓库[{toWhId}]不存在或已删除".R());
                    }
                    using (var toUnity = UnityTool.GetCreateChildContainer(toWhId))
                    {
                        var toWorkContext = toUnity.WorkContext as IWmsWorkContext;
                        var toCrud = toWorkContext.Resolve<CrudRepositoryBase>();
                        var toDBContext = toWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        // With automatic change detection off, EF Core does not scan tracked
                        // entities by itself, so rows are saved through the explicit BatchInsert
                        // and Update calls below.
                        toDBContext.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                        // The distinct source IDs and the PAYMENT_MODE_ID property go to
                        // GetToWhData, and its result is matched below as the target's existing
                        // rows.
                        var toData = GetToWhData<payment_mode>(toWorkContext, list.Select(p => p.PAYMENT_MODE_ID).Distinct().ToArray(), GetPrpertyInfo<payment_mode>("PAYMENT_MODE_ID"));
                        var operateResult = OrgnizationInsertUpdateData(list, toData, toWhId);
                        if (operateResult.Item1.Any())
                        {
                            toCrud.BatchInsert(operateResult.Item1.ToArray());
                        }
                        foreach (var item in operateResult.Item2)
                        {
                            toCrud.Update(item);
                        }
                        toDBContext.Commit(true);
                        itemResult.IS_OK = "Y";
                        itemResult.DATA_ID = toWhId;
                    }
                }
                catch (Exception ex)
                {
                    // On failure IS_OK stays N and DATA_ID stays unset, and the whole exception is
                    // serialized into the info log.
                    itemResult.ERROR_MSG = $"仓库[{toWhId}]复制失败,失败原因:{ex.Message}".R();
                    LogEx.LogInfo(($"[payment_mode]从仓库[{cuttentWhGid}]复制到{toWhId}异常:" + JsonConvert.SerializeObject(ex)).R());
                }
                result.Add(itemResult);
            }
            return result;
        }
        /// <summary>
        /// Returns Item1 as source entities to insert and Item2 as existing target entities to
        /// update; a null existsToList sends every source row to insert.
        /// </summary>
        private Tuple<List<payment_mode>, List<payment_mode>> OrgnizationInsertUpdateData(List<payment_mode> fromDataList, List<payment_mode> existsToList, string toWhId)
        {
            var insertList = new List<payment_mode>();
            var updateList = new List<payment_mode>();
            foreach (var item in fromDataList)
            {
                // The same source entities are reused for every target, so each pass overwrites
                // WH_ID and the audit stamps with this target's values before queuing them.
                item.WH_ID = toWhId;
                item.UPDATED_BY = this.LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                var existsTarget = existsToList?.FirstOrDefault(p => p.PAYMENT_MODE_ID == item.PAYMENT_MODE_ID);
                if (existsTarget == null)
                {
                    item.CREATED_BY = this.LoginUser.UserID;
                    item.CREATED_DATE = DateTime.Now;
                    insertList.Add(item);
                    continue;
                }
                #region 修改
                // The target's creation stamp is saved before mapping and written back after it,
                // because the two Map calls may overwrite it.
                string createdBy = existsTarget.CREATED_BY;
                DateTime? createdDate = existsTarget.CREATED_DATE;
                // Mapping through PaymentModeEditDTO copies only the fields that DTO carries and
                // changes the tracked target row in place, which Update then marks.
                var updateDTO = new PaymentModeEditDTO();
                WmsAutoMapper.Mapper.Map(item, updateDTO);
                WmsAutoMapper.Mapper.Map(updateDTO, existsTarget);
                // 恢复值不复制
                existsTarget.CREATED_BY = createdBy;
                existsTarget.CREATED_DATE = createdDate;
                updateList.Add(existsTarget);
                #endregion
            }
            return new Tuple<List<payment_mode>, List<payment_mode>>(insertList, updateList);
        }
    }
}
