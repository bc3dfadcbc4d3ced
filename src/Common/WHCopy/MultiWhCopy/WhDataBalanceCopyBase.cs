/*
 * Copies selected data to many target warehouses by calling a remote data-balance service once per
 * target. The constructor captures the login user, transaction ID, module ID, source warehouse and
 * data IDs in one shared CopyDataOptions. SetModuleId and SetIsForceCopy change that object, so
 * they must run before Copy to take effect. Copy checks the ID limit and splits the targets into
 * at most 50 groups. It then runs one task per group, each sending one request per target, waits
 * for all tasks, and returns the collected failures through AddSucceed.
 */
namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using SCM.WMS7.Service.WebApiProxy.ThirdParty;
    using SCM.WMS7.DTO.Other;
    using Quantum.FrameWorkCore;
    using SCM.WMS7.DTO;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.FrameWorkCore.ExceptionEx;

    /// <summary>
    /// Wh数据余额复制基类
    /// </summary>
    public abstract class WhDataBalanceCopyBase : ICopy
    {
        /// <summary>
        /// 模块ID
        /// </summary>
        protected abstract string ModuleId { get; }
        /// <summary>
        /// 目标仓库列表
        /// </summary>
        private List<string> toWhGids;
        /// <summary>
        /// 复制配置
        /// </summary>
        private CopyDataOptions options;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="fromWhGid">仓库GID</param>
        /// <param name="toWhGids">分仓GId列表</param>
        /// <param name="ids">数据id列表</param>
        protected WhDataBalanceCopyBase(string fromWhGid, List<string> toWhGids, List<string> ids)
        {
            this.toWhGids = toWhGids;
            // ModuleId is read here while the base constructor runs, before any derived
            // constructor body; SetModuleId can replace the value afterwards.
            this.InitOptions(fromWhGid, ids);
            // Upper bound on parallel tasks; GetMaxThread lowers it to the number of targets.
            this.maxThread = 50;
        }
        /// <summary>
        /// 设置模块Id
        /// </summary>
        /// <param name="moduleId"></param>
        protected void SetModuleId(string moduleId)
        {
            options.ModuleId = moduleId;
        }
        /// <summary>
        /// 设置是否强制复制
        /// </summary>
        /// <param name="isForceCopy"></param>
        public void SetIsForceCopy(bool isForceCopy)
        {
            // Writes into the shared options that every task copies from, so it must be called
            // before Copy.
            options.IsForceCopyTarget = isForceCopy;
        }
        /// <summary>
        /// 初始化配置
        /// </summary>
        /// <param name="fromWhGid"></param>
        /// <param name="ids"></param>
        private void InitOptions(string fromWhGid, List<string> ids)
        {
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // IsSkipWhenIsExist starts true and IsForceCopyTarget false; DataIds holds the
            // caller's list itself.
            options = new CopyDataOptions()
            {
                TTId = user.TTID,
                SysId = "WMSCopy",
                ModuleId = ModuleId,
                FromRegion = fromWhGid,
                TransactionId = Quantum.FrameWorkCore.Log.LogEx.GetTransactionId(),
                IsSkipWhenIsExist = true,
                DataIds = ids
            };
        }
        /// <summary>
        /// 数据同步
        /// </summary>
        public List<SyncResult> Copy()
        {
            // Runs before any remote call, so more than 1000 IDs aborts the copy with nothing
            // sent.
            CheckCopyQtyLimit();

            var res = new List<SyncResult>();
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            // The caller's session ID and TTID are captured on the calling thread, and this one
            // client is shared by all tasks.
            var apiService = new DataBalanceClient(sessionId, user.TTID);

            var flats = BuildWhconfigThread(toWhGids);

            // One task per group; each group list is passed as the task's state object and cast
            // back inside the task.
            var tasks = new Task[flats.Count];
            var taskContext = new Quantum.FrameWorkCore.CommonModels.TaskContext();
            try
            {
                #region 多线程
                var i = 0;
                foreach (var whGroup in flats)
                {
                    tasks[i] = new Task((targetWhs) =>
                    {
                        // 处理线程中获取上下文丢失问题
                        taskContext.SetTaskContext();

                        // Each task fills its own options object, so setting ToRegion per target
                        // never touches the shared options or other tasks' objects.
                        var optionsItem = new CopyDataOptions();
                        optionsItem.Extend(options);
                        foreach (var whItem in targetWhs as List<string>)
                        {
                            optionsItem.ToRegion = whItem;
                            try
                            {
                                // Targets in a group are copied one after another; a failure on
                                // one is recorded and the loop goes on to the next.
                                apiService.CopyData(optionsItem);
                            }
                            catch (Exception ex)
                            {
                                // All tasks share res, so additions are locked, and only failures
                                // are added here.
                                lock (res)
                                {
                                    res.Add(new SyncResult { IS_OK = "N", ERROR_MSG = $"仓库[{whItem}]复制失败,失败原因:{ex.Message}".R() });
                                }
                            }

                        }
                    }, whGroup);

                    //线程启动
                    tasks[i].Start();
                    i++;
                }
                
                // 等待第三方完成数据同步
                Task.WaitAll(tasks);
                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions that escape the tasks or WaitAll are only logged with their stack
                // trace; the results gathered so far are still returned.
                Quantum.FrameWorkCore.Log.LogEx.LogError(string.Format("分仓数据复制失败:{0}", ex.StackTrace));
            }
            finally
            {
                // 回收内存空间
                for (var i = 0; i < tasks.Length; i++)
                {
                    tasks[i] = null;
                }
            }
            return res.AddSucceed();

        }
        #region 多线程处理相关
        private int maxThread;
        /// <summary>
        /// 例外处理，实际线程数不能大于仓库数量
        /// </summary>
        /// <param name="whCount"></param>
        /// <returns></returns>
        private int GetMaxThread(int whCount)
        {
            // Example: with maxThread 50, 120 targets give 50 tasks and 7 targets give 7.
            if (maxThread <= whCount)
            {
                return maxThread;
            }
            else
            {
                return whCount;
            }
        }
        /// <summary>
        /// 将目标仓库平均分到各个线程内
        /// </summary>
        /// <param name="whGids">Wh列表</param>
        /// <returns></returns>
        private List<List<string>> BuildWhconfigThread(List<string> whGids)
        {
            // threadCount groups are requested from BatchProcess.DivideEquallyNew, and each
            // returned group becomes one task in Copy.
            int whCount = whGids.Count;
            int threadCount = GetMaxThread(whCount);
            BatchProcess<string> batchProcessingComm = new BatchProcess<string>(whGids, threadCount);
            return batchProcessingComm.DivideEquallyNew(threadCount);
        }
        #endregion
        /// <summary>
        /// 数据复制配置对象
        /// </summary>
        private class CopyDataOptions
        {
            /// <summary>
            /// TTID
            /// </summary>
            public string TTId { get; set; }
            /// <summary>
            /// 系统ID
            /// </summary>
            public string SysId { get; set; }
            /// <summary>
            /// 来源区域
            /// </summary>
            public string FromRegion { get; set; }
            /// <summary>
            /// 目标区域
            /// </summary>
            public string ToRegion { get; set; }
            /// <summary>
            /// 模块ID
            /// </summary>
            public string ModuleId { get; set; }
            /// <summary>
            /// 已经复制成功的条数
            /// </summary>
            public int CopyedQty { get; set; }
            /// <summary>
            /// 事务ID
            /// </summary>
            public string TransactionId { get; set; }
            /// <summary>
            /// 是否检查目标数据存在 
            /// </summary>
            public bool IsCheckTargetExist { get; set; }
            /// <summary>
            /// 是否在目标区域存在的前提下跳过数据同步
            /// </summary>
            public bool IsSkipWhenIsExist { get; set; }
            /// <summary>
            /// 是否强制同步以覆盖目标区域已存在的数据
            /// </summary>
            public bool IsForceCopyTarget { get; set; }
            /// <summary>
            /// id列表
            /// </summary>
            public List<string> DataIds { get; set; }
        }
        /// <summary>
        /// 限制一次复制的数量
        /// </summary>
        private void CheckCopyQtyLimit()
        {
            // Exactly 1000 IDs still pass; 1001 IDs throw a BusinessException.
            if (this.options.DataIds.Count > 1000)
            {
                throw new BusinessException(string.Format("超过最大复制数量[{0}]", 1000));
            }
        }
    }
}
