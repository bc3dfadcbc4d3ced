/*
 * Part of the base-info service covering sampling container tasks, stockup delegation and a
 * stockup over-quantity rule. The sampling methods each resolve an ISamplingContainerTaskService
 * from the container. The write methods call Init with the container task id before any other call
 * on that service. They run inside a transaction on the shared scmwmsContext unit of work,
 * committed only after every step succeeds. The summary method is read-only and builds a DTO from
 * the task header, its detail rows and, for review statuses, a count of diff rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Nest;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.Message.Setting;
using Quantum.Framework.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.CommonModel;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MessageBuilder.Interface;
using SCM.Common;
using SCM.Common.Enum;
using SCM.RoleManage.DTO;
using SCM.WebWork.Interface;
using SCM.WebWork.Models;
using SCM.WMS7.Contract.Share.Service.Impl;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ScanConfig;
using SCM.WMS7.DTO.ScanConfig.Operation;
using SCM.WMS7.DTO.ScanConfig.Param;
using SCM.WMS7.DTO.Wave;
using SCM.WMS7.DTO.Wave.SearchParamConfigIn;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ApiService;
using SCM.WMS7.Service.Command;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Manager;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Transactions;
using SCM.WMS7.DTO.Log;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        private void SetDetailUdf(List<ShippingStockupDetailQueryDTO> list, List<shipping_detail_udf> udfs)
        {
            foreach (ShippingStockupDetailQueryDTO item in list)
            {
                // For each detail line, the first udf row with the same shipping order and a
                // LINE_ID equal to ORDER_LINE_ID is passed to Extend with the "SOD_" prefixes;
                // when nothing matches, udf is null and is still passed on.
                var udf = udfs.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.LINE_ID == item.ORDER_LINE_ID);
                item.Extend(udf, "SOD_", false, "SOD_");
            }
        }

        /// <summary>
        /// 获取抽检格口任务信息
        /// </summary>
        /// <param name="samplingContainerTaskId"></param>
        /// <returns></returns>
        public SamplingContainerTaskDetailSummayQueryDTO GetSamplingContainerTaskSummaryInfo(string samplingContainerTaskId)
        {
            SamplingContainerTaskDetailSummayQueryDTO result = new SamplingContainerTaskDetailSummayQueryDTO();
            ISamplingContainerTaskService samplingContainerTaskService = unity.Resolve<ISamplingContainerTaskService>();
            var samplingContainerModel = samplingContainerTaskService.GetSamplingContainerTask(samplingContainerTaskId);
            // When no task is found, the result is an empty DTO with every field at its default.
            if (samplingContainerModel != null)
            {
                result.SAMPLING_CONTAINER_ID = samplingContainerModel.SAMPLING_CONTAINER_ID;
                result.SAMPLING_TASK_ID = samplingContainerModel.SAMPLING_TASK_ID;
                result.STATUS = samplingContainerModel.STATUS;
                result.CUSTOMER_ID = samplingContainerModel.CUSTOMER_ID;
                result.CUSTOMER_NAME = samplingContainerModel.CUSTOMER_NAME;

                #region 格口抽检记录
                // The details are loaded by the task's SAMPLING_TASK_ID, not by the container task
                // id passed in.
                var samplingContainerTaskDetails = samplingContainerTaskService.GetSamplingContainerTaskDetails(samplingContainerModel.SAMPLING_TASK_ID);
                // STATUS is compared as a string against the enum ordinal, so a value stored as
                // the ordinal number matches; for a finished task the quantities are left at their
                // defaults.
                if (samplingContainerModel.STATUS.ToString() != SamplingContainerStatus.已结束.Ordinal().ToString())
                {
                    string caseType = SamplingTaskType.整箱.ToString();
                    // Grouping by a bool gives at most two groups: true for rows whose
                    // DETAIL_COLLECTION_TYPE equals the 整箱 enum name, false for all others,
                    // including null.
                    var groupSamplingContainerTaskDetail = samplingContainerTaskDetails.GroupBy(x => x.DETAIL_COLLECTION_TYPE == caseType).ToList();
                    foreach (var item in groupSamplingContainerTaskDetail)
                    {
                        if (item.Key)
                        {
                            // Example: case rows with QTY_EACH 12 and 12 plus one other row with 3
                            // give SAMPLING_CASE_PIECE_QTY 24, SAMPLING_CASE_CASE_QTY 2 and
                            // SAMPLING_PIECE_PIECE_QTY 3; null QTY_EACH values add nothing to the
                            // sum.
                            result.SAMPLING_CASE_PIECE_QTY = item.Sum(x => x.QTY_EACH).GetValueOrDefault();
                            result.SAMPLING_CASE_CASE_QTY = item.Count();
                        }
                        else
                        {
                            result.SAMPLING_PIECE_PIECE_QTY = item.Sum(x => x.QTY_EACH).GetValueOrDefault();
                        }
                    }
                }
                #endregion

                #region 格口抽检差异记录
                // The diff flag is set only in the 复核中 and 已复核 statuses; in any other status it
                // keeps its default.
                if (samplingContainerModel.STATUS.ToString().IsIn(SamplingContainerStatus.复核中.Ordinal().ToString(), SamplingContainerStatus.已复核.Ordinal().ToString()))
                {
                    result.SAMPLING_TASK_HAS_DIFF = samplingContainerTaskService.SearchSamplingContainerTaskDiff(CommonMethod.BuildSearchParameters(1,
                        new ConditionItem() { Field = "SAMPLING_TASK_ID", Value = samplingContainerModel.SAMPLING_TASK_ID })).Count() > 0;
                }
                #endregion
            }

            return result;
        }

        /// <summary>
        /// 抽检任务生成差异记录信息并任务完成
        /// </summary>
        /// <param name="samplingContainerTaskId"></param>
        public void GenerateSamplingTaskDiffAndCompleted(string samplingContainerTaskId)
        {
            ISamplingContainerTaskService samplingContainerTaskService = unity.Resolve<ISamplingContainerTaskService>();
            // The transaction is opened on the shared unit-of-work context before Init, so the
            // diff generation and completion below commit or roll back together.
            IDbContextTransaction transaction = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database.BeginTransaction();
            try
            {
                // Init must come first, since GenerateSamplingTaskDiff and CompleteTask take no
                // task id and act on the task that Init selects.
                samplingContainerTaskService.Init(samplingContainerTaskId);
                samplingContainerTaskService.GenerateSamplingTaskDiff();
                samplingContainerTaskService.CompleteTask();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // A failed rollback is only logged at debug level, so the exception rethrown to
                // the caller is the one from the work itself.
                try
                {
                    transaction.Rollback();
                }
                catch (Exception exx)
                {
                    LogEx.LogDebug(exx.Message);
                }
                throw ex;
            }
        }

        /// <summary>
        /// 记录抽检任务差异原因并关闭任务
        /// </summary>
        /// <param name="samplingContainerTaskId"></param>
        /// <param name="samplingTaskDiffs"></param>
        /// <param name="isNeedAllLogReason"></param>
        public void LogSamplingContainerTaskDiffReasonsAndClosed(string samplingContainerTaskId, List<SamplingContainerTaskDiffQueryDTO> samplingTaskDiffs, bool isNeedAllLogReason)
        {
            ISamplingContainerTaskService samplingContainerTaskService = unity.Resolve<ISamplingContainerTaskService>();
            IDbContextTransaction transaction = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database.BeginTransaction();
            try
            {
                samplingContainerTaskService.Init(samplingContainerTaskId);
                // Each diff reason is recorded by the diff row's GUID, in list order; an empty
                // list records nothing, and with isNeedAllLogReason false the task is still
                // closed.
                foreach (var samplingTaskDiff in samplingTaskDiffs)
                {
                    samplingContainerTaskService.LogTaskDetailReason(samplingTaskDiff.GUID, samplingTaskDiff.SAMPLING_DIFF_REASON);
                }

                bool closeTask = true;
                if (isNeedAllLogReason)
                {
                    // The two SAMPLING_DIFF_REASON conditions share the OrGroup "reason", so a row
                    // matching either one counts. The task closes only when the count is zero. The
                    // search runs after the loop above, so the reasons passed in this call are
                    // written before it is evaluated.
                    closeTask = samplingContainerTaskService.SearchSamplingContainerTaskDiff(CommonMethod.BuildSearchParameters(1,
                        new ConditionItem() { Field = "SAMPLING_TASK_ID", Value = samplingContainerTaskId },
                        new ConditionItem() { Field = "SAMPLING_DIFF_REASON", OrGroup = "reason" },
                        new ConditionItem() { Field = "SAMPLING_DIFF_REASON", OrGroup = "reason", Value = "" })).Count() == 0;
                }

                if (closeTask)
                {
                    samplingContainerTaskService.CloseTask();
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();
                }
                catch (Exception exx)
                {
                    LogEx.LogDebug(exx.Message);
                }
                throw ex;
            }
        }

        /// <summary>
        /// 拣货执行(催配)
        /// </summary>
        /// <param name="shippingorderid">订单号</param>
        /// <param name="scandic">参数</param>
        /// <param name="qty">数量</param>
        /// <param name="wh">仓库信息</param>
        /// <param name="externalid">业务标识</param>
        /// <returns></returns>
        public string StockupExec(string shippingorderid, Dictionary<string, string> scandic, string qty, WHConfigQueryDTO wh, string externalid = "")
        {
            // All arguments pass through unchanged, including the empty default externalid.
            return StockupExecMain(shippingorderid, scandic, qty, wh, externalid);
        }

        /// <summary>
        /// 拣货是否允许超量
        /// 按照sku维度大于系统设置维度允许拣货超量
        /// 并且如果系统设置为称重，需要商品设置了称重（sys_note 目前设置了IsWeighted标记，实际还是按照称重方式拣货的）
        /// 
        /// </summary>
        /// <param name="skuRule">SKU</param>
        /// <returns></returns>
        private bool StockupCanExceed(sku_rule skuRule)
        {
            // The rule is driven by the SYS-10099 setting, read through the setting cache.
            var setting = CacheMethod.GetSetting("SYS-10099", unity: unity);
            // With && binding tighter than ||, a missing setting allows exceeding. A "Close" value
            // in any letter case forbids it. An "IsWeighted" value allows it only when the SKU
            // rule is null or IS_WEIGHTED is "Y". Any other value, null included, allows it.
            // Example: VALUE "isweighted" with IS_WEIGHTED "N" returns false.
            return setting == null || !("Close".Equals(setting.VALUE, StringComparison.OrdinalIgnoreCase))
                    && (!"IsWeighted".Equals(setting.VALUE, StringComparison.OrdinalIgnoreCase) || skuRule == null || skuRule.IS_WEIGHTED == "Y");
        }
    }
}
