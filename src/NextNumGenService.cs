/*
 * Issues business document numbers from per-key rules stored in the NEXT_NUMBER_GEN table, backed
 * by an in-process cache of pre-generated numbers. The public GenNextNumStr overloads wrap the
 * private GenNextNumStrInside methods with one delayed retry. Those methods build a cache key from
 * tenant, warehouse and rule key, and open a child container for that warehouse's database. Under
 * one static lock they either serve numbers from the cache or lock the rule row, compute new
 * numbers and commit the advanced counter. CalcNextNumber advances the counter, applies day, month
 * or year resets and overflow handling, and formats the result with GenString,
 * GenNumberCarryString and GetUdfRuleString. BUFFER_SIZE extra numbers are queued in the static
 * cache after the commit, and GetQueueReturnValue refuses the queue once the rule's reset period
 * has passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using Autofac;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UserSession.Extensions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.DependencyManagements;
using Quantum.Framework.WebApp;
using SCM.Contract.Common;
using SCM.Contract.WMS7.Models;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Exceptions;
using Quantum.Framework.QuantumContexts;
using SCM.WMS7.Service.Tools;
using Quantum.Framework.Core.StandardLib.Utility;
using Microsoft.Extensions.DependencyInjection;

namespace SCM.WMS7.Service
{
    public sealed partial class NextNumGenService : BaseService, IScoped
    {
        /// <summary>
        /// Counts failed first attempts across every call on this instance. It is only ever
        /// incremented, so once it passes three, a failure is rethrown without the delayed retry.
        /// </summary>
        protected int RetryCounter;
        /// <summary>
        /// Repository for the rule rows. Each generation call replaces it with one resolved from
        /// that call's child container, so it points at the warehouse database of the latest call.
        /// </summary>
        private CrudRepository<next_number_gen> _nextNumberGenRepository;
        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>
        ///  批量业务单号生成规则
        /// </summary>

        public static readonly string INV_TRANS = "INV_TRANS";

        /// <summary>
        /// Rule keys passed as sTableName. Each is already upper case, matching the upper-casing
        /// applied before the KEY_NAME lookup. SHIPPING_CONTAINER_LOC_CONVERGE_TASK holds the
        /// shorter key S_CONTAINER_LOC_CONVERGE_TASK.
        /// </summary>
        public static readonly string WAVE = "WAVE";

        /// <summary>
        /// KEY生产要货单数量
        /// </summary>
        public static readonly string MANUFACTURE_REQUIRED = "MANUFACTURE_REQUIRED";

        /// <summary>
        /// KEY生产计划数量
        /// </summary>
        public static readonly string MANUFACTURE_PLAN = "MANUFACTURE_PLAN";

        public static readonly string WAVE_PICK_TASK = "WAVE_PICK_TASK";

        public static readonly string SHIPPING_CONTAINER = "SHIPPING_CONTAINER";

        public static readonly string SHIPPING_CONTAINER_LOC_CONVERGE_TASK = "S_CONTAINER_LOC_CONVERGE_TASK";

        /// <summary>
        /// 盘点单号
        /// </summary>
        public static readonly string INVCOUNT_TASK = "INVCOUNT_TASK";

        /// <summary>
        /// 主机指令集流水号
        /// </summary>
        public static readonly string DEVICE_INTERACTIVE_TASK = "DEVICE_INTERACTIVE_TASK";

        /// <summary>
        /// 低消耗,缓存
        /// </summary>
        private static Dictionary<string, ComboxClass<next_number_gen, Queue<string>>> bufferNumber = new Dictionary<string, ComboxClass<next_number_gen, Queue<string>>>();

        /// <summary>
        /// Process-wide lock guarding bufferNumber, the static cache keyed by tenant_warehouse_rule
        /// that pairs the rule row (v1) with its queue of pre-generated numbers (v2). The database
        /// round trip also runs inside this lock, so all generation in the process is serialized.
        /// </summary>
        private static object lockObj = new object();

        public NextNumGenService()
        {
        }

        /// <summary>
        /// Resolves the instance from the current work context's service provider, so callers get
        /// the container-managed instance rather than a new one.
        /// </summary>
        public static NextNumGenService GetInstance()
        {
            return Context.CurrentWorkContext.ServiceProvider.GetRequiredService<NextNumGenService>();
        }

        /// <summary>
        /// Replaces wh through the ref parameter when it is null or lacks WH_DATABASE, using the
        /// warehouse CommonMethod.GetWh returns for the given work context. A wh that already has
        /// WH_DATABASE is left as it is.
        /// </summary>
        private void CheckSetWhInfo(ref WHConfigQueryDTO wh, IWmsWorkContext unity)
        {
            if (wh == null || string.IsNullOrEmpty(wh.WH_DATABASE))
            {
                wh = CommonMethod.GetWh(unity);
            }
        }

        /// <summary>
        /// Single-number entry point. On a failure it logs a warning, waits 500 ms and tries once
        /// more, and a second failure propagates. The whid overload below ends in the same private
        /// wh-based method.
        /// </summary>
        public string GenNextNumStr(string sTableName, WHConfigQueryDTO wh = null)
        {
            string str = string.Empty;

            try
            {
                str = GenNextNumStrInside(sTableName, wh);
            }
            catch (Exception ex)
            {
                RetryCounter = RetryCounter + 1;
                if (RetryCounter > 3)
                {
                    throw ex;
                }

                var exmessage = ex.Message.ToString();
                LogEx.LogWarning(string.Format(C.R("NextNumGenService_000001"), exmessage.ToString(), sTableName));

                Thread.Sleep(500);

                // The retry reuses the same wh. An exception here is not caught and reaches the
                // caller.
                str = GenNextNumStrInside(sTableName, wh);
            }

            return str;
        }

        /// <summary>
        /// Same retry policy, keyed by warehouse ID. An empty whid means the session warehouse or
        /// the login user's warehouse is used.
        /// </summary>
        public string GenNextNumStr(string sTableName, string whid)
        {
            string str = string.Empty;

            try
            {
                str = GenNextNumStrInside(sTableName, whid);
            }
            catch (Exception ex)
            {
                RetryCounter = RetryCounter + 1;
                if (RetryCounter > 3)
                {
                    throw ex;
                }

                var exmessage = ex.Message.ToString();
                LogEx.LogWarning(string.Format(C.R("NextNumGenService_000002"), exmessage.ToString(), sTableName));

                Thread.Sleep(500);

                str = GenNextNumStrInside(sTableName, whid);
            }

            return str;
        }

        /// <summary>
        ///     批量取业务单
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public List<string> GenNextNumStr(string sTableName, int count, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            // On retry the whole request runs again and takes fresh numbers for the full count.
            List<string> str = new List<string>();

            try
            {
                str = GenNextNumStrInside(sTableName, count, unity, wh);
            }
            catch (Exception ex)
            {
                RetryCounter = RetryCounter + 1;
                if (RetryCounter > 3)
                {
                    throw ex;
                }

                var exmessage = ex.Message.ToString();
                LogEx.LogWarning(string.Format(C.R("NextNumGenService_000003"), exmessage.ToString(), sTableName));

                Thread.Sleep(500);

                // unity and wh are passed unchanged, so the retry resolves the warehouse from the
                // same inputs as the first attempt.
                str = GenNextNumStrInside(sTableName, count, unity,wh);
            }
            return str;
        }

        /// <summary>
        /// 按仓库ID生成单号: the warehouse's configuration is looked up by its WH_GID; an empty
        /// whid falls back to the session warehouse like a null wh.
        /// </summary>
        private string GenNextNumStrInside(string sTableName, string whid)
        {
            return GenNextNumStrInside(sTableName, string.IsNullOrEmpty(whid) ? null : CommonMethod.GetWHConfigByWHGID(whid));
        }

        private string GenNextNumStrInside(string sTableName, WHConfigQueryDTO wh = null)
        {
            var nextValue = string.Empty;
            LogEx.LogInfo($"GenNextNumStrInside(wh):仓库参数：{wh == null}");
            CacheQuantum cacheQuantum = CacheManager.GetCache();
            var userInfo = UserContext.GetLoginUser();

            string tenantTableName = string.Empty;

            next_number_gen nextNumberGen = null;
            IWorkContextScope childWorkContext = null;

            // The cache key is TTID_warehouse_rule; for example, tenant T1, warehouse W2 and rule
            // WAVE give T1_W2_WAVE. The warehouse comes from wh, else the session warehouse, else
            // the login user's WHID, so each warehouse keeps its own buffer.
            if (wh != null && !string.IsNullOrEmpty(wh.WH_GID))
            {
                tenantTableName = userInfo.TTID + "_" + wh.WH_GID + "_" + sTableName;
            }
            else
            {
                DTO_WMS_WAREHOUSE_INFO whSession = CommonHelper.GetWarehouseFromSession();
                if (whSession != null && !string.IsNullOrEmpty(whSession.WH_GID))
                {
                    tenantTableName = userInfo.TTID + "_" + whSession.WH_GID + "_" + sTableName;
                }
                else
                {
                    tenantTableName = userInfo.TTID + "_" + userInfo.WHID + "_" + sTableName;
                }
            }
            LogEx.LogInfo("GenNextNumStrInside(wh):获取业务单号Key：" + tenantTableName);
            //判断wh是否为空，这里很重要，因为基础数据是在多个数据库中流动的。这里会获取相对应的数据库。
            childWorkContext = null;
            // The child container is chosen by the same order of precedence, so the rule row is
            // read from that warehouse's database. The wh overload receives wh by ref.
            if (wh != null && !string.IsNullOrEmpty(wh.WH_GID))
            {
                childWorkContext = UnityTool.GetCreateChildContainer(ref wh);
            }
            else
            {
                DTO_WMS_WAREHOUSE_INFO whSession = CommonHelper.GetWarehouseFromSession();
                if (whSession != null && !string.IsNullOrEmpty(whSession.WH_GID))
                {
                    childWorkContext = UnityTool.GetCreateChildContainer(whSession);
                }
                else
                {
                    childWorkContext = UnityTool.GetCreateChildContainer();
                }
            }
            // When no wh was given, the warehouse configuration comes from the chosen container,
            // so the logging and SHOW_TIME_ZONE below have a value to read.
            if (wh == null && childWorkContext != null)
            {
                wh = childWorkContext.Resolve<WHConfigQueryDTO>();
            }

            LogEx.LogInfo("GenNextNumStrInside(wh):仓库信息：" + wh.WH_GID + "," + wh.WH_NAME + "," + wh.WH_DATABASE);

            lock (lockObj)
            {
                try
                {
                    // On a cache hit, a queued number is returned without touching the database,
                    // as long as the rule's reset period has not passed.
                    if (bufferNumber.ContainsKey(tenantTableName))
                    {
                        nextNumberGen = bufferNumber[tenantTableName].v1;
                        nextValue = GetReturnValue(nextNumberGen, tenantTableName);
                        if (!string.IsNullOrEmpty(nextValue))
                        {
                            return nextValue;
                        }
                        else
                        {
                            if (bufferNumber.ContainsKey(tenantTableName))
                            {
                                // An empty or outdated entry is dropped, so that GenNextNumStr
                                // below creates a fresh entry holding the rule row just read.
                                bufferNumber.Remove(tenantTableName);
                            }
                        }
                    }
                    // Fills in WH_DATABASE from the container's work context when wh lacks it.
                    CheckSetWhInfo(ref wh, childWorkContext.WorkContext as IWmsWorkContext);

                    if (string.IsNullOrEmpty(nextValue))
                    {
                        var _unitOfWork = childWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        _nextNumberGenRepository = childWorkContext.Resolve<CrudRepository<next_number_gen>>();
                        List<string> nextList = new List<string>();
                       
                        using (IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                DateTime dtCur = DateTime.Now;
                                // This no-op update takes an exclusive lock on the rule row for
                                // the rest of the transaction. A concurrent generator in another
                                // process therefore waits here until commit or rollback instead of
                                // reading the same NEXT_NUMBER.
                                _unitOfWork.DataContext.Database.ExecuteSqlRaw("UPDATE NEXT_NUMBER_GEN SET KEY_NAME= {0} WHERE KEY_NAME = {0}", sTableName.ToUpper()); //避免更新锁

                                // Rule rows are keyed by the upper-cased rule key. A missing row
                                // raises a business error, and the transaction is rolled back
                                // below.
                                nextNumberGen = _nextNumberGenRepository.GetByID(sTableName.ToUpper());
                                if (nextNumberGen == null)
                                {
                                    throw new BusinessException(C.R("NextNumGenService_000004"));
                                }

                                // Computes one number to return, plus BUFFER_SIZE extra numbers
                                // into nextList, each advancing NEXT_NUMBER on the tracked row.
                                // For example, NEXT_NUMBER 10 and BUFFER_SIZE 5 return 11, queue
                                // 12 to 16, and store 16.
                                nextValue = GenNextNumStr(nextNumberGen, tenantTableName, nextList, 1, wh.SHOW_TIME_ZONE).First();
                                // GUID rules produce random values and leave nextList empty. The
                                // method returns before the commit, and the counter row is not
                                // written.
                                if (nextNumberGen.IS_GUID == "Y")
                                {
                                    foreach (var item in nextList)
                                    {
                                        bufferNumber[tenantTableName].v2.Enqueue(item);
                                    }
                                    return nextValue;

                                }
                                // GetQueueReturnValue compares this timestamp with the current
                                // date to decide whether cached numbers belong to a finished
                                // period.
                                nextNumberGen.UPDATED_DATE = dtCur;

                                // Entity changes are saved first, then the explicit transaction
                                // commits, which releases the row lock.
                                _unitOfWork.Commit(true);
                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // Resets the unit of work and rolls back the transaction. A
                                    // failure in either is only logged at debug level, so the
                                    // original error is the one reported.
                                    _unitOfWork.Reset();
                                    transaction.Rollback();
                                }
                                catch (Exception exRollback)
                                {
                                    LogEx.LogDebug(exRollback.Message);
                                }
                                LogExExt.LogError(ex);
                                // Callers see a plain Exception whose message starts with 失败原因：,
                                // even when a BusinessException was thrown inside.
                                throw new Exception("失败原因：" + ex.Message);
                            }
                            finally
                            {
                                if (transaction != null)
                                {
                                    transaction.Dispose();
                                }
                            }
                        }
                        //生成后的时间缓冲
                        foreach (var item in nextList)
                        {
                            // Buffered numbers are queued only after the commit, so a failed
                            // transaction leaves nothing new in the queue. GenNextNumStr creates
                            // the entry when BUFFER_SIZE exceeds 1.
                            bufferNumber[tenantTableName].v2.Enqueue(item);
                        }
                    }
                }
                catch (Exception ex)
                {                    
                    throw ex;
                }
                finally
                {
                    if (childWorkContext != null)
                    {
                        // The child container is disposed on every exit from the lock, including
                        // the cache-hit and GUID returns.
                        childWorkContext.Dispose();
                    }
                }
            }

            return nextValue;
        }

        /// <summary>
        /// Batch counterpart. It drains cached numbers first, then generates only the shortfall
        /// from the database, with the same locking, commit and buffering steps as the
        /// single-number path.
        /// </summary>
        private List<string> GenNextNumStrInside(string sTableName, int count, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            List<string> list = new List<string>();
            LogEx.LogInfo($"GenNextNumStrInside(count,unity,wh):仓库参数：{wh == null}");
            LogEx.LogInfo($"GenNextNumStrInside(count,unity,wh):容器参数：{unity == null}");
            CacheQuantum cacheQuantum = CacheManager.GetCache();
            var loginUser = UserContext.GetLoginUser();
            // When wh is absent, a supplied work context provides the warehouse configuration.
            if (wh == null && unity != null)
            {
                wh = unity.Resolve<WHConfigQueryDTO>();
            }
            next_number_gen nextNumberGen = null;
            int orgCount = count;
            // The key defaults to the login user's WHID and is overridden by wh or the session
            // warehouse, the same order of precedence as the single-number path.
            var tenantTableName = string.Concat(loginUser.TTID, "_", loginUser.WHID, "_", sTableName);

            if (wh != null && !string.IsNullOrEmpty(wh.WH_GID))
            {
                tenantTableName = string.Concat(loginUser.TTID, "_", wh.WH_GID, "_", sTableName);
            }
            else
            {
                DTO_WMS_WAREHOUSE_INFO whSession = CommonHelper.GetWarehouseFromSession();
                if (whSession != null && !string.IsNullOrEmpty(whSession.WH_GID))
                {
                    tenantTableName = string.Concat(loginUser.TTID, "_", whSession.WH_GID, "_", sTableName);
                }
            }
            LogEx.LogInfo("GenNextNumStrInside(count,unity,wh):获取业务单号Key：" + tenantTableName);
            IWorkContextScope childWorkContext = null;
            IWmsWorkContext childWorkContextAlias = null;
            if (wh != null && !string.IsNullOrEmpty(wh.WH_GID))
            {
                if (childWorkContextAlias == null)
                {
                    childWorkContext = UnityTool.GetCreateChildContainer(ref wh);
                    childWorkContextAlias = childWorkContext.WorkContext as IWmsWorkContext;
                }
            }
            else
            {
                DTO_WMS_WAREHOUSE_INFO whSession = CommonHelper.GetWarehouseFromSession();
                if (whSession != null && !string.IsNullOrEmpty(whSession.WH_GID))
                {
                    if (childWorkContextAlias == null)
                    {
                        childWorkContext = UnityTool.GetCreateChildContainer(whSession);
                        childWorkContextAlias = childWorkContext.WorkContext as IWmsWorkContext;
                    }
                }
                else
                {
                    childWorkContext = UnityTool.GetCreateChildContainer();
                    childWorkContextAlias = childWorkContext.WorkContext as IWmsWorkContext;
                }
            }

            // If neither wh nor the session yields a container, the default child container is
            // used, as in the single-number path.
            if (wh == null && childWorkContextAlias != null)
            {
                wh = childWorkContextAlias.Resolve<WHConfigQueryDTO>();
            }
            LogEx.LogInfo("GenNextNumStrInside(count,unity,wh):仓库信息：" + wh.WH_GID + "," + wh.WH_NAME + "," + wh.WH_DATABASE);
            lock (lockObj)
            {
                try
                {
                    // Takes up to count numbers from a valid cached queue. For example, count 5
                    // with 3 queued yields 3 here and leaves orgCount at 2 for the database. An
                    // outdated entry is left in place, and CalcNextNumber replaces it when it
                    // resets the counter on a non-empty queue.
                    if (bufferNumber.ContainsKey(tenantTableName))
                    {
                        nextNumberGen = bufferNumber[tenantTableName].v1;
                        var newQueue = GetQueueReturnValue(nextNumberGen, tenantTableName);
                        if (newQueue != null)
                        {
                            while (newQueue.Count > 0)
                            {
                                list.Add(newQueue.Dequeue());
                                orgCount--;
                                if (orgCount == 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // Only the shortfall is generated, plus BUFFER_SIZE extra numbers for the
                    // cache.
                    if (orgCount > 0)
                    {
                        List<string> nextList = new List<string>();
                        CheckSetWhInfo(ref wh, childWorkContextAlias);
                        var unityTool = childWorkContextAlias.Resolve<UnitOfWork<scmwmsContext>>();
                        _nextNumberGenRepository = childWorkContextAlias.Resolve<CrudRepository<next_number_gen>>();
                        using (IDbContextTransaction transaction = unityTool.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                // Same row lock as the single-number path, held until the
                                // transaction ends.
                                unityTool.DataContext.Database.ExecuteSqlRaw("UPDATE NEXT_NUMBER_GEN SET KEY_NAME= {0} WHERE KEY_NAME = {0}", sTableName.ToUpper()); //避免更新锁
                                nextNumberGen = _nextNumberGenRepository.GetByID(sTableName);
                                // Numbers from the database are appended after any cached ones, so
                                // cached values come first in the returned list.
                                list.AddRange(GenNextNumStr(nextNumberGen, tenantTableName, nextList, orgCount, wh.SHOW_TIME_ZONE));
                                // GUID rules return here without committing, as in the
                                // single-number path.
                                if (nextNumberGen.IS_GUID == "Y")
                                {
                                    foreach (var item in nextList)
                                    {
                                        bufferNumber[tenantTableName].v2.Enqueue(item);
                                    }
                                    return list;
                                }

                                // The batch path also records the user who advanced the counter.
                                nextNumberGen.UPDATED_BY = loginUser.UserID;
                                nextNumberGen.UPDATED_DATE = DateTime.Now;

                                unityTool.Commit(true);
                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    unityTool.Reset();
                                    transaction.Rollback();
                                }
                                catch (Exception exRollback)
                                {
                                    LogEx.LogDebug(exRollback.Message);
                                }
                                LogExExt.LogError(ex);
                                throw new Exception("失败原因：" + ex.Message);
                            }
                            finally
                            {
                                if (transaction != null)
                                {
                                    transaction.Dispose();
                                }
                            }
                        }
                        //生成后的时间缓冲
                        foreach (var item in nextList)
                        {
                            // Extra numbers join the queue only after the commit.
                            bufferNumber[tenantTableName].v2.Enqueue(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (childWorkContext != null)
                    {
                        childWorkContext.Dispose();
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the next cached number, or null when the queue is missing, empty or belongs to a
        /// finished period. Callers treat null as a cache miss.
        /// </summary>
        private string GetReturnValue(next_number_gen nextNumberGen, string tenantTableName)
        {
            var nextQueue = GetQueueReturnValue(nextNumberGen, tenantTableName);
            if (nextQueue != null && nextQueue.Any())
            {
                return nextQueue.Dequeue();
            }
            return null;
        }

        /// <summary>
        /// Returns the live cached queue rather than a copy, so callers dequeue from the cache
        /// directly.
        /// </summary>
        private Queue<string> GetQueueReturnValue(next_number_gen nextNumberGen, string tenantTableName)
        {
            //至少有一个缓存才会进来
            if (bufferNumber.ContainsKey(tenantTableName) && bufferNumber[tenantTableName].v2.Count > 0)
            {
                // A date-based rule refuses cached numbers when UPDATED_DATE falls on a different
                // day than now. A monthly rule refuses them when UPDATED_DATE is in an earlier
                // month, and a yearly rule when it is in an earlier year. For example, numbers
                // buffered on a month's last day are refused the next day by a monthly rule.
                var isDateBased = nextNumberGen.IS_DATE_BASED == "Y" ? true : false;
                var isResetMonth = nextNumberGen.IS_RESET_MONTH == "Y" ? true : false;
                var isResetYear = nextNumberGen.IS_RESET_YEAR == "Y" ? true : false;
                DateTime dt = DateTime.Now;
                // A rule without UPDATED_DATE never serves from the cache. These checks use server
                // local time, while CalcNextNumber can use the warehouse time zone.
                if (nextNumberGen.UPDATED_DATE.HasValue)
                {
                    DateTime dtUpdate = nextNumberGen.UPDATED_DATE.Value;
                    if (isDateBased && dtUpdate.Date != dt.Date)
                    {
                        return null;
                    }
                    else if (isResetMonth && (dtUpdate.Year < dt.Year || (dtUpdate.Year == dt.Year && dtUpdate.Month < dt.Month)))
                    {
                        return null;
                    }
                    else if (isResetYear && dtUpdate.Year < dt.Year)
                    {
                        return null;
                    }
                    else
                    {
                        return bufferNumber[tenantTableName].v2;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null rule or IS_GUID of Y yields upper-case GUIDs. Otherwise count numbers are
        /// computed in order, each advancing NEXT_NUMBER on the same rule object.
        /// </summary>
        private static List<string> GenNextNumStr(next_number_gen nextNumberGen, string tenantTableName, List<string> nextList, int count = 1,string timeZone=null)
        {
            List<string> returnNumberList = new List<string>();

            if (nextNumberGen == null || (!string.IsNullOrEmpty(nextNumberGen.IS_GUID) && nextNumberGen.IS_GUID == "Y"))
            {
                for (int i = 0; i < count; i++)
                {
                    returnNumberList.Add(Guid.NewGuid().ToString().ToUpper());
                }
            }
            else if (nextNumberGen != null)
            {
                for (int i = 0; i < count; i++)
                {
                    returnNumberList.Add(CalcNextNumber(nextNumberGen, tenantTableName,timeZone));
                }

                //之前的号码已经使用完毕则重新开始从缓存里取值
                if (nextNumberGen.BUFFER_SIZE != null && nextNumberGen.BUFFER_SIZE > 1)
                {
                    // When BUFFER_SIZE is above 1, the cache entry is created if absent, holding
                    // this rule object, and BUFFER_SIZE more numbers go into nextList for the
                    // caller to queue after commit. A null BUFFER_SIZE or a value of 1 means no
                    // buffering.
                    if (!bufferNumber.ContainsKey(tenantTableName))
                    {
                        var queueBuffer = new ComboxClass<next_number_gen, Queue<string>>() { v1 = nextNumberGen, v2 = new Queue<string>() };
                        bufferNumber.Add(tenantTableName, queueBuffer);
                    }
                    for (int i = 0; i < nextNumberGen.BUFFER_SIZE; i++)
                    {
                        nextList.Add(CalcNextNumber(nextNumberGen, tenantTableName,timeZone));
                    }
                }
            }

            return returnNumberList;
        }

        /// <summary>
        /// 根据配置，计算下一个数字
        /// </summary>
        /// <param name="nextNumberGen">组件配置数据</param>
        /// <param name="tenantTableName"></param>
        /// <returns></returns>
        private static string CalcNextNumber(next_number_gen nextNumberGen,string tenantTableName, string timeZone=null)
        {
            string nextValue = string.Empty;

            // serviceDate is today's date in server local time. With a time zone, it is the
            // current time converted into that zone and truncated to a date, so day boundaries
            // follow the warehouse.
            DateTime serviceDate = DateTime.Now;
            serviceDate =serviceDate.Date;

            if (!string.IsNullOrEmpty(timeZone))
            {
                serviceDate = DateTime.Now;
                serviceDate = TimeZoneInfo.ConvertTime(DateTime.Parse(serviceDate.ToString()), TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId(timeZone));
                serviceDate = serviceDate.Date;
            }
            
            var iNumber = 0;
            // Flags are compared after ToUpper, so both y and Y enable an option.
            var isDateBased = nextNumberGen.IS_DATE_BASED.ToUpper().Equals("Y") ? true : false;
            var isResetMonth = nextNumberGen.IS_RESET_MONTH.ToUpper().Equals("Y") ? true : false;
            var isResetYear = nextNumberGen.IS_RESET_YEAR.ToUpper().Equals("Y") ? true : false;
            var isLeadingZeros = nextNumberGen.LEADING_ZEROS.ToUpper().Equals("Y") ? true : false;
            var isIncLength = nextNumberGen.IS_INCREASE_LENGTH.ToUpper().Equals("Y") ? true : false;

            // A rule that has no UPDATED_DATE skips the reset checks and continues from its stored
            // NEXT_NUMBER.
            if (nextNumberGen.UPDATED_DATE != null)
            {
                DateTime dt = (DateTime)nextNumberGen.UPDATED_DATE;

                // The stored time is converted into the same zone, so both sides of the period
                // comparison use one calendar.
                if (!string.IsNullOrEmpty(timeZone))
                {
                    dt = TimeZoneInfo.ConvertTime(DateTime.Parse(dt.ToString()), TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId(timeZone));
                    dt = dt.Date;
                }

                // Only the first set flag applies, in the order date-based, monthly, yearly. On a
                // reset NEXT_NUMBER becomes 0, so the next number is 1, and a non-empty cached
                // queue is replaced by an empty one so numbers from the old period are not handed
                // out.
                if (isDateBased)
                {
                    if (dt.Date != serviceDate.Date)
                    {
                        nextNumberGen.NEXT_NUMBER = 0;
                        nextNumberGen.UPDATED_DATE = DateTime.Now;
                        if (bufferNumber.ContainsKey(tenantTableName) && bufferNumber[tenantTableName].v2.Count > 0) //间隔时间内的组废弃
                        {
                            bufferNumber[tenantTableName] = new ComboxClass<next_number_gen, Queue<string>>() { v1 = nextNumberGen, v2 = new Queue<string>() };
                        }
                    }
                }
                else if (isResetMonth)
                {
                    if (dt.Year != serviceDate.Year || dt.Month != serviceDate.Month)
                    {
                        nextNumberGen.NEXT_NUMBER = 0;
                        nextNumberGen.UPDATED_DATE = DateTime.Now;
                        if (bufferNumber.ContainsKey(tenantTableName) && bufferNumber[tenantTableName].v2.Count > 0)
                        {
                            bufferNumber[tenantTableName] = new ComboxClass<next_number_gen, Queue<string>>() { v1 = nextNumberGen, v2 = new Queue<string>() };
                        }
                    }
                }
                else if (isResetYear)
                {
                    // 按年重置时, 如果配置了字母前缀(LETTER_PREFIX), 跨年则字母前缀重置为A
                    if (dt.Year != serviceDate.Year && nextNumberGen.LETTER_PREFIX != null && nextNumberGen.LETTER_PREFIX.Length > 0)
                    {
                        nextNumberGen.LETTER_PREFIX = "A";
                    }

                    if (dt.Year != serviceDate.Year)
                    {
                        nextNumberGen.NEXT_NUMBER = 0;
                        nextNumberGen.UPDATED_DATE = DateTime.Now;
                        if (bufferNumber.ContainsKey(tenantTableName) && bufferNumber[tenantTableName].v2.Count > 0)
                        {
                            bufferNumber[tenantTableName] = new ComboxClass<next_number_gen, Queue<string>>() { v1 = nextNumberGen, v2 = new Queue<string>() };
                        }
                    }
                }
            }

            // The next value is the stored counter plus one; for example, NEXT_NUMBER 41 gives 42.
            iNumber = Convert.ToInt32(nextNumberGen.NEXT_NUMBER) + 1;

            //检查是否超长
            if (iNumber.ToString().Length > nextNumberGen.TOTAL_LENGTH)
            {
                // Overflow counts decimal digits, even when NUMBER_CARRY later writes the number
                // in another base. With TOTAL_LENGTH 4, NEXT_NUMBER 9999 gives 10000, which has
                // five digits. Then either TOTAL_LENGTH grows to 5, or the letter prefix advances
                // and the number restarts at START_NUMBER. With neither option, a
                // BusinessException stops generation.
                if (isIncLength) // 如果配置了长度自动扩充
                {
                    nextNumberGen.TOTAL_LENGTH = nextNumberGen.TOTAL_LENGTH + 1;
                }
                else
                {
                    // 配置了字母前缀(LETTER_PREFIX),
                    if (!string.IsNullOrEmpty(nextNumberGen.LETTER_PREFIX) && nextNumberGen.LETTER_PREFIX.Length > 0)
                    {
                        // 最新的字母前缀往前累加
                        nextNumberGen.LETTER_PREFIX = StrUtils.NumberToSystem26((StrUtils.System26ToNumber(nextNumberGen.LETTER_PREFIX) + 1));

                        // 重置数字为初始值
                        iNumber = Convert.ToInt32(nextNumberGen.START_NUMBER);
                    }
                    else
                    {
                        throw new BusinessException("CreateNewIDGen Out!");
                    }
                }
            }
            // The new value is written back to the tracked rule row, and the caller's commit
            // persists it.
            nextNumberGen.NEXT_NUMBER = iNumber;

            //字符转换
            string datestr = string.Empty;
            string iNumberStr = string.Empty;

            // Rules with IS_REF_TO_TABLE of Y are formatted through GenString, which adds a date
            // only for date-based rules and does not upper-case the suffix.
            if (nextNumberGen.IS_REF_TO_TABLE.ToString().ToUpper().Equals("Y")) //取值自主键
            {
                nextValue = GenString(ref iNumber, nextNumberGen, serviceDate,false);
            }
            else
            {
                // Null prefix and suffix become empty strings on the rule row itself, so the
                // concatenation and ToUpper below always have a string to work on.
                nextNumberGen.ALPHA_PREFIX = string.IsNullOrEmpty(nextNumberGen.ALPHA_PREFIX) ? "" : nextNumberGen.ALPHA_PREFIX;
                nextNumberGen.ALPHA_SUFFIX = string.IsNullOrEmpty(nextNumberGen.ALPHA_SUFFIX) ? "" : nextNumberGen.ALPHA_SUFFIX;

                nextValue = nextNumberGen.ALPHA_PREFIX;

                string sDateFormat = null;
                //生辰日期格式
                if (isDateBased) // 日期生成
                {
                    // Date-based rules always get a date, defaulting to yyMMdd. Other rules
                    // include a date only when DATE_FORMAT is set.
                    sDateFormat = string.IsNullOrEmpty(nextNumberGen.DATE_FORMAT) ? "" : nextNumberGen.DATE_FORMAT;
                    if (sDateFormat == null || string.IsNullOrEmpty(sDateFormat.Trim()))
                    {
                        sDateFormat = "yyMMdd";
                    }
                }
                else if (!string.IsNullOrEmpty(nextNumberGen.DATE_FORMAT))
                {
                    sDateFormat = nextNumberGen.DATE_FORMAT;
                }

                // 判断是否加日期,以及日期格式化
                if (!string.IsNullOrEmpty(sDateFormat))
                {
                    int nYears = 0;
                    // The single-letter format y is widened to yy and its first character is
                    // dropped, keeping one year digit. For example, a year ending in 25 gives 25
                    // and then 5.
                    if (sDateFormat == "y") //y代表截取两位表示的年份
                    {
                        sDateFormat = "yy";
                        nYears = 1;
                    }

                    serviceDate = Convert.ToDateTime(serviceDate);
                    datestr = serviceDate.ToString(sDateFormat);

                    if (nYears > 0) // 去掉最前面的两位,只保留第3位表示年份
                    {
                        datestr = datestr.Substring(nYears);
                    }

                    nextValue += datestr;
                }

                // 字母前缀
                nextValue += (string.IsNullOrEmpty(nextNumberGen.LETTER_PREFIX) ? "" : nextNumberGen.LETTER_PREFIX);

                // 数字进位
                if (isLeadingZeros)
                {
                    // Zero padding fills to TOTAL_LENGTH. For example, 42 with TOTAL_LENGTH 6
                    // becomes 000042, and a hex value of FF becomes 0000FF.
                    iNumberStr = GenNumberCarryString(iNumber, nextNumberGen).PadLeft((int)nextNumberGen.TOTAL_LENGTH, '0');
                    nextValue += iNumberStr;
                }
                else
                {
                    iNumberStr = GenNumberCarryString(iNumber, nextNumberGen);
                    nextValue += iNumberStr;
                }
                nextValue += nextNumberGen.ALPHA_SUFFIX.ToUpper();

                // A non-blank NUMBER_COMBINATION replaces the value assembled above. The letter
                // prefix is not one of its parts.
                var returnResult = GetUdfRuleString(nextNumberGen, datestr, iNumberStr);
                if (!string.IsNullOrWhiteSpace(returnResult))
                {
                    nextValue = returnResult;
                }
            }

            return nextValue;
        }


        /// <summary>
        /// Builds the value as prefix, then the date only for date-based rules, then the letter
        /// prefix, number and suffix, and finally applies NUMBER_COMBINATION if it is set.
        /// </summary>
        private static string GenString(ref int iNumber, next_number_gen nextNumberGen, DateTime serviceDate,bool isBatch)
        {
            string nextValue = nextNumberGen.ALPHA_PREFIX;
            var isDateBased = nextNumberGen.IS_DATE_BASED.ToUpper().Equals("Y") ? true : false;
            var isResetMonth = nextNumberGen.IS_RESET_MONTH.ToUpper().Equals("Y") ? true : false;
            var isResetYear = nextNumberGen.IS_RESET_YEAR.ToUpper().Equals("Y") ? true : false;
            var isLeadingZeros = nextNumberGen.LEADING_ZEROS.ToUpper().Equals("Y") ? true : false;
            var isIncLength = nextNumberGen.IS_INCREASE_LENGTH.ToUpper().Equals("Y") ? true : false;

            //生辰日期格式
            string datestr = string.Empty;
            string iNumberStr = string.Empty;

            if (isDateBased)
            {
                if (string.IsNullOrEmpty(nextNumberGen.DATE_FORMAT))
                {
                    // The default format is written into the rule row, so a later commit stores
                    // yyMMdd as its DATE_FORMAT.
                    nextNumberGen.DATE_FORMAT = "yyMMdd";
                }
                datestr = serviceDate.ToString(nextNumberGen.DATE_FORMAT);
                nextValue += datestr;
            }

            //字符转换
            nextValue += nextNumberGen.LETTER_PREFIX;
            if (isLeadingZeros)
            {
                iNumberStr = GenNumberCarryString(iNumber, nextNumberGen).PadLeft((int)nextNumberGen.TOTAL_LENGTH, '0');
                nextValue += iNumberStr;
            }
            else
            {
                iNumberStr = GenNumberCarryString(iNumber, nextNumberGen); ;
                nextValue += iNumberStr;
            }

            nextValue += nextNumberGen.ALPHA_SUFFIX;

            //更新号码至数据库中,如果为批量直接取号则不更新
            if (!isBatch)
            {
                // With isBatch false, as when called from CalcNextNumber, the counter and
                // UPDATED_DATE are stamped again here.
                nextNumberGen.NEXT_NUMBER = iNumber;
                nextNumberGen.UPDATED_DATE = DateTime.Now;
            }

            var returnResult = GetUdfRuleString(nextNumberGen, datestr, iNumberStr);
            if (!string.IsNullOrWhiteSpace(returnResult))
            {
                nextValue = returnResult;
            }

            return nextValue;
        }



        /// <summary>
        /// NUMBER_CARRY of 16 or 36 selects that base; any other value, or a null rule, keeps
        /// decimal. For example, 255 gives FF in base 16 and 73 in base 36.
        /// </summary>
        public static string GenNumberCarryString(int number, next_number_gen next_number_gen)
        {
            string result = number.ToString();
            switch (next_number_gen?.NUMBER_CARRY)
            {
                case "16":
                    result = int10Convert16(number);
                    break;
                case "36":
                    result = int10Convert36(number);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Builds the digits least significant first by repeated division by 36, mapping 0 to 9
        /// onto character codes from 48 and 10 to 35 onto letters from 65, then reverses them. For
        /// example, 1295 leaves remainder 35 (Z) and quotient 35 (Z), giving ZZ.
        /// </summary>
        public static string int10Convert36(int number)
        {
            string str = "";
            while (number > 35)
            {
                int shang = number % 36;
                str += ((shang <= 9) ? Convert.ToChar(shang + 48) : Convert.ToChar(shang - 10 + 65)).ToString();
                number = number / 36;
            }
            str += ((number <= 9) ? Convert.ToChar(number + 48) : Convert.ToChar(number - 10 + 65)).ToString();
            char[] chars = str.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        public static string int10Convert16(int number)
        {
            //uppercase is [X]; lowercase is [x]
            return number.ToString("X");
        }


        /// <summary>
        /// Builds a value from the comma-separated NUMBER_COMBINATION codes in order: 10 is the
        /// prefix, 20 the date string, 30 the number string and 40 the suffix. Other codes are
        /// ignored. A blank setting returns an empty string, which callers treat as no override.
        /// For example, 30,10 with prefix PO and number 0042 gives 0042PO.
        /// </summary>
        private static string GetUdfRuleString(next_number_gen nextNumberGen, string dateStr, string iNumberStr)
        {
            StringBuilder sbString = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(nextNumberGen.NUMBER_COMBINATION))
            {
                Array.ForEach(nextNumberGen.NUMBER_COMBINATION.Split(',', StringSplitOptions.RemoveEmptyEntries), r =>
                {
                    switch (r)
                    {
                        case "10":
                            sbString.Append(nextNumberGen.ALPHA_PREFIX);
                            break;
                        case "20":
                            sbString.Append(dateStr);
                            break;
                        case "30":
                            sbString.Append(iNumberStr);
                            break;
                        case "40":
                            sbString.Append(nextNumberGen.ALPHA_SUFFIX);
                            break;
                    }
                });
            }
            return sbString.ToString();
        }
    }
}
