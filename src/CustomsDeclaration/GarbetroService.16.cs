/*
 * Looks up one pick task of the external-pick append-label type and reports the quantities picked
 * on it per SKU, location and pack, split into whole cases and loose pieces. Detail rows are
 * summed per group, ordered by location and SKU, and returned with a total that counts each case
 * and each remainder once. The result is null when the task is missing or has no detail rows.
 */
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


        #endregion

        #region 特定场景作业相关

        /// <summary>
        /// 查询外部拣货的新增箱号/件数SKU信息
        /// </summary>
        /// <param name="taskId">拣货任务号</param>
        /// <returns>新增箱号/件数SKU信息</returns>
        public object SearchNewSkuTaskInfo(System.String taskId)
        {
            // The task type column is stored as text, so the enum's ordinal is turned into a
            // string before it is compared.
            int val = WavePickTaskMode.外部拣货_追加标签.Ordinal();
            string pickTaskType = val.ToString();
            var task = _repo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_ID == taskId && n.PICK_TASK_TYPE == pickTaskType).FirstOrDefault();
            if (task == null)
            {
                return null;
            }

            // Rows that differ only in picked quantity are merged, so one SKU at one location and
            // pack gives one line with the summed quantity.
            var taskDetails = _repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId);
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

            // Location codes that cannot be parsed as a logical location map to int.MaxValue, so
            // they get the highest sort key.
            var locIds = groupResult.Select(n => n.PICK_LOC).Distinct().ToList();
            var locDic = _repo.GetQueryableByQuery<location>(n => locIds.Contains(n.LOC))
                .Select(n => new { n.LOC, n.PK_LOGICAL_LOC }).ToArray().ToDictionary(n => n.LOC, n => {
                    int logicalLoc = 0;
                    if (!int.TryParse(n.PK_LOGICAL_LOC, out logicalLoc))
                    {
                        return int.MaxValue;
                    }
                    return logicalLoc;
                });

            // Ties after the location-map ordering are broken by location code and then SKU, which
            // keeps the order stable.
            groupResult = groupResult.Sort("PICK_LOC", locDic).ThenBy(n => n.PICK_LOC).ThenBy(n => n.SKU_ID).ToList();

            var result = groupResult
                .Select(n =>
                {
                    // A null or non-positive pack quantity is treated as 1, so the division below
                    // never divides by zero. Every picked unit then counts as one case.
                    decimal packQty = decimal.One;
                    if (n.PACK_QTY.GetValueOrDefault() > 0)
                    {
                        packQty = n.PACK_QTY.Value;
                    }
                    // With 25 picked and a pack of 12, CASE_QTY is 2 and PIECE_QTY is 1.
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

            // Each full case counts as one, and any leftover pieces add one more. So 25 picked in
            // packs of 12 gives 3.
            return new
            {
                TASK_ID = task.TASK_ID,
                TASK_DETAIL_COUNT = result.Sum(n => n.CASE_QTY + (n.PIECE_QTY.GetValueOrDefault() > 0 ? 1 : 0)),
                SKU_INFO = result
            };
        }

        #endregion

        #region AS/RS托盘出库
        #endregion
    }
}
