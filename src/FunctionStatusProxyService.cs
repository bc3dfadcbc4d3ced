/*
 * Serializes named warehouse functions with a database row lock, and provides helpers that lock
 * orders, lines or SKUs under a distributed lock or mark them busy with a shared cache counter.
 * Run is the row-lock path: a short distributed lock keyed by warehouse and function guards the
 * check-and-set on the FUNCTION_STATUS row, a lock older than its expire seconds is cleared, and a
 * busy row either throws or skips the action. The action then runs outside the distributed lock,
 * and the row is unlocked afterwards. QuantumLockManagerProxy builds keys from operation, order,
 * line, SKU, warehouse and extra info, and throws a localized BusinessException when a key cannot
 * be taken. QuantumAtomicCacheManagerProxy counts users of a key: Increment adds one, Dispose
 * removes them again, and MakesureNoUsing polls until the count reaches zero or the wait runs out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Entity;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using SCM.WMS7.Service.Common;
using System.Threading;
using Quantum.FrameWorkCore.DistributedLock;
using System.Text;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.Cache;
namespace SCM.WMS7.Service
{
    public class FunctionStatusProxyService : IFunctionStatusProxyService
    {
        /// <summary>
        /// Each service instance owns its own repository; every row read and raw UPDATE below goes
        /// through it.
        /// </summary>
        CrudRepository<function_status> repository = new CrudRepository<function_status>();

        /// <summary>
        /// Run sets this on every call. If Run returns without throwing and this still says
        /// IsLocked, the function was busy and the action was skipped; after a run that did
        /// execute, IsLocked stays false because Lock does not update this object.
        /// </summary>
        public FunctionStatus FunctionCurrentStatus { get; private set; }

        /// <summary>
        /// Outbound constraints whose names serve as lock operations (nameof).
        /// </summary>
        public enum OutboundCaseConstrain
        {
            LoadShiped,
        }

        /// <summary>
        /// WMS functions whose names serve as lock operations.
        /// </summary>
        public static class WmsFunctionStatusEnum
        {
            public const string OneKeyQc = nameof(OneKeyQc);
        }

        /// <summary>
        /// 手动上锁时，如果已经上锁则进行提示
        /// Default:true
        /// </summary>
        public bool IsTipWhenLock { get; set; }

        /// <summary>
        /// Read once per instance. The MySQL value switches on backslash escaping and NOW(); any
        /// other value gets SYSDATE in the generated SQL.
        /// </summary>
        private string dbType = WmsEFCore.DBContext.RepositoryTool.DBType;

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal, because Lock, UnLock and
        /// GetFunctionStatus splice text into SQL strings rather than passing parameters.
        /// </summary>
        private string EscapeSqlValue(object value)
        {
            // Convert.ToString turns a null object into empty text, so null and empty both come
            // back unchanged and end up as '' in the SQL.
            string text = Convert.ToString(value);
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // MySQL treats a backslash inside a string literal as an escape by default, so it is
            // doubled first; for example a\b becomes a\\b.
            if (dbType == ResolveName.ExecuteSql_MySql)
            {
                text = text.Replace("\\", "\\\\");
            }
            // Quotes are doubled for every database, so O'Brien becomes O''Brien and cannot close
            // the literal early.
            return text.Replace("'", "''");
        }

        /// <summary>
        /// 对存储过程单独操作上锁
        /// </summary>
        /// <param name="functionID"></param>
        /// <param name="dataIDs"></param>
        private void Lock(string functionID,string dataIDs=null)
        {
            // Sets the row to locked, stamps the current user and the database clock, and records
            // which data ids the run covers.
            StringBuilder sqlModel = new StringBuilder();
            sqlModel.Append("UPDATE FUNCTION_STATUS ");
            sqlModel.Append("SET IS_LOCKED = 'Y' ");
            // With no data ids, DATA_ID_LIST is left as it is; after UnLock that is NULL.
            if (!string.IsNullOrEmpty(dataIDs))
            {
                sqlModel.AppendFormat(", DATA_ID_LIST = '{0}'", EscapeSqlValue(dataIDs));
            }
            // This line needs a logged-in user in the context, because it reads UserID directly.
            sqlModel.AppendFormat(", LOCKED_BY = '{0}' ", EscapeSqlValue(UserContext.GetLoginUser().UserID));
            sqlModel.AppendFormat(", LOCKED_DATE = {0} ", dbType==ResolveName.ExecuteSql_MySql? "NOW()" : "SYSDATE");
            sqlModel.AppendFormat("WHERE FUNCTION_ID = '{0}'", EscapeSqlValue(functionID));
            repository.ExecuteSqlCommand(sqlModel.ToString());
        }

        /// <summary>
        /// 对存储过程单独操作解锁
        /// </summary>
        /// <param name="functionID"></param>
        private void UnLock(string functionID)
        {
            // Releases the row by clearing IS_LOCKED and the data id list, and records who
            // released it and when.
            StringBuilder sqlModel = new StringBuilder();
            sqlModel.Append("UPDATE FUNCTION_STATUS ");
            sqlModel.Append("SET IS_LOCKED = 'N' ");
            sqlModel.Append(", DATA_ID_LIST = NULL ");
            sqlModel.AppendFormat(", RELEASED_BY = '{0}' ", EscapeSqlValue(UserContext.GetLoginUser().UserID));
            sqlModel.AppendFormat(", RELEASED_DATE = {0} ", dbType == ResolveName.ExecuteSql_MySql ? "NOW()" : "SYSDATE");
            sqlModel.AppendFormat("WHERE FUNCTION_ID = '{0}'", EscapeSqlValue(functionID));
            repository.ExecuteSqlCommand(sqlModel.ToString());
        }

        /// <summary>
        /// The enum member name serves as the FUNCTION_ID, so an enum value must match a row id in
        /// FUNCTION_STATUS.
        /// </summary>
        public FunctionStatus GetFunctionStatus(FunctionStatusId functionStatus)
        {
            return GetFunctionStatus(functionStatus.ToString());
        }

        /// <summary>
        /// Loads the entity by key; Edit treats a null result as a missing or deleted row.
        /// </summary>
        public function_status Get(string functionID)
        {
            return repository.GetByID(functionID);
        }

        /// <summary>
        /// Edit depends on the order of steps: Init loads the row into the shared fields,
        /// CheckExist throws if the row is absent, and only then is the DTO mapped onto the loaded
        /// entity and saved.
        /// </summary>
        public void Edit(FunctionStatusEditDTO functionStatusDto)
        {
            Init(functionStatusDto.FUNCTION_ID);
            CheckExist();
            WmsAutoMapper.Mapper.Map(functionStatusDto, functionStatus);
            // Runs on the mapped entity before Update, so any null handling applies to what is
            // written.
            CommonMethod.ConvertNULL(functionStatus, true);
            repository.Update(functionStatus);
        }

        #region 对存储过程单独操作上锁
        /// <summary>
        /// This state is shared between Init, CheckExist and Edit, so one instance holds one loaded
        /// row at a time.
        /// </summary>
        private function_status functionStatus;
        private string functionId;
        public void Init(string functionID)
        {
            functionId = functionID;
            functionStatus = Get(functionID);
        }
        private void CheckExist()
        {
            if (functionStatus == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("FUNCTION_ID"), functionId));
            }
        }
        #endregion



        /// <summary>
        /// 获取任务的上锁状态
        /// </summary>
        /// <param name="functionID"></param>
        /// <returns></returns>
        public FunctionStatus GetFunctionStatus(string functionID)
        {
            // Reads the row with raw SQL rather than GetByID, and turns it into a FunctionStatus.
            // An unknown id throws a BusinessException instead of returning null, so every Run
            // call needs an existing row.
            string sql = string.Format("SELECT * FROM FUNCTION_STATUS WHERE FUNCTION_ID = '{0}'", EscapeSqlValue(functionID));
            function_status record = repository.SqlQuery(sql).FirstOrDefault();
            if (record == null)
            {
                throw new BusinessException(C.R("FunctionStatusProxyService_000017"));
            }
            FunctionStatus result = new FunctionStatus();
            result.FunctionID = record.FUNCTION_ID;
            result.FunctionName = record.FUNCTION_NAME;
            // Only the exact value Y counts as locked; N, NULL or any other text reads as
            // unlocked.
            result.IsLocked = record.IS_LOCKED == "Y";
            result.LockedBy = record.LOCKED_BY;
            result.LockedDateTime = record.LOCKED_DATE;
            result.ExpireSecond = record.EXPIRE_SECOND;
            result.DataIDContent = record.DATA_ID_LIST;
            // Empty pieces are dropped: the list A,B,,C gives [A, B, C], and a NULL or blank list
            // gives an empty list.
            result.DataIDList = string.IsNullOrWhiteSpace(record.DATA_ID_LIST) ? new List<string>() : record.DATA_ID_LIST.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return result;
        }

        /// <summary>
        /// 根据任务ID获取上锁状态
        /// 如果任务ID未上锁，则用DATA_ID_LIST上锁，并执行具体操作方法
        /// 当执行完任务后（无异常或有异常），都会解锁。
        /// </summary>
        /// <param name="functionStatus"></param>
        /// <param name="dataIDList"></param>
        /// <param name="action"></param>
        public void Run(FunctionStatusId functionStatus, List<string> dataIDList, Action action)
        {
            // Converts the enum to its name and continues in the list overload.
            Run(functionStatus.ToString(), dataIDList, action);
        }
        /// <summary>
        /// 根据任务ID获取上锁状态
        /// 如果任务ID未上锁，则用DATA_ID_LIST上锁，并执行具体操作方法
        /// 当执行完任务后（无异常或有异常），都会解锁。
        /// </summary>
        /// <param name="functionID"></param>
        /// <param name="dataIDList"></param>
        /// <param name="action"></param>
        public void Run(string functionID, List<string> dataIDList, Action action)
        {
            // Joins the ids with commas, so [A, B] becomes A,B. An empty list gives empty text, so
            // Lock leaves DATA_ID_LIST unchanged, and a null list makes string.Join throw before
            // any locking.
            string dataIDs = string.Join(",", dataIDList);
            Run(functionID, action, dataIDs);
        }



        /// <summary>
        /// 根据任务ID获取上锁状态
        /// 如果任务ID未上锁，则用DATA_ID_LIST上锁，并执行具体操作方法
        /// 当执行完任务后（无异常或有异常），都会解锁。
        /// </summary>
        /// <param name="functionStatus"></param>
        /// <param name="dataID"></param>
        /// <param name="action"></param>
        public void Run(FunctionStatusId functionStatus, string dataID, Action action)
        {
            // A single data id is passed on as the whole DATA_ID_LIST text.
            Run(functionStatus.ToString(), action, dataID);
        }

        /// <summary>
        /// 根据任务ID获取上锁状态
        /// 如果任务ID未上锁，则用DATA_ID_LIST上锁，并执行具体操作方法
        /// 当执行完任务后（无异常或有异常），都会解锁。
        /// </summary>
        /// <param name="functionID"></param>
        /// <param name="dataID"></param>
        /// <param name="action"></param>
        public void Run(string functionID, string dataID, Action action)
        {
            // Same as the enum overload, for a function id already held as text.
            Run(functionID, action, dataID);
        }

        /// <summary>
        /// 对存储过程操作锁定解锁
        /// </summary>
        /// <param name="functionStatus"></param>
        /// <param name="action"></param>
        /// <param name="dataIDs"></param>
        public void Run(FunctionStatusId functionStatus, Action action, string dataIDs = null)
        {
            // Enum form of the core Run; dataIDs may stay null.
            Run(functionStatus.ToString(), action, dataIDs);
        }
        /// <summary>
        /// 根据任务ID获取上锁状态
        /// 如果任务ID未上锁，则用DATA_ID_LIST上锁，并执行具体操作方法
        /// 当执行完任务后（无异常或有异常），都会解锁。
        /// </summary>
        /// <param name="functionID"></param>
        /// <param name="action"></param>
        /// <param name="dataIDs"></param>
        public void Run(string functionID, Action action, string dataIDs = null)
        {
            // Guards only the read-check-lock sequence below. It is disposed before the action
            // runs, and from then on the row's IS_LOCKED flag keeps other callers out.
            QuantumLockManager statusLock = new QuantumLockManager();
            try
            {
                // The key is scoped by warehouse and function: WHID W1 and function X give
                // FUNCTION_STATUS|W1|X. With no login user, the WHID part is empty. A zero wait is
                // passed and a null result counts as not acquired.
                if (statusLock.TryGetLockWithRenewal("FUNCTION_STATUS|" + UserContext.GetLoginUser()?.WHID + "|" + functionID, TimeSpan.Zero) == null)
                {
                    // Another caller is checking or locking this row right now, so it counts as busy.
                    FunctionCurrentStatus = GetFunctionStatus(functionID);
                    FunctionCurrentStatus.IsLocked = true;
                }
                else
                {
                    FunctionCurrentStatus = GetFunctionStatus(functionID);
                    // EXPIRE_SECOND falls back to 30 when the row has none, so a lock taken at
                    // 10:00:00 counts as stale from 10:00:30.
                    int ExpireSecond = FunctionCurrentStatus.ExpireSecond.HasValue ? FunctionCurrentStatus.ExpireSecond.Value : 30;

                    if (FunctionCurrentStatus.IsLocked)
                    {
                        // Convert.ToDateTime turns a missing LockedDateTime into
                        // DateTime.MinValue, so a locked row without a date is treated as expired
                        // at once.
                        DateTime currentExpireTime = Convert.ToDateTime(FunctionCurrentStatus.LockedDateTime).AddSeconds(ExpireSecond);
                        if (DateTime.Now >= currentExpireTime)
                        {
                            // A stale lock is released in the database and treated as free, so
                            // this caller can take it below. An action that runs longer than the
                            // expire seconds can therefore be overtaken by another Run.
                            UnLock(functionID);
                            FunctionCurrentStatus.IsLocked = false;
                        }
                    }
                }

                if (FunctionCurrentStatus.IsLocked)
                {
                    // With IsTipWhenLock false, a busy function ends silently: no error, no
                    // action, and FunctionCurrentStatus.IsLocked left true.
                    if (IsTipWhenLock)
                    {
                        throw new BusinessException(string.Format(C.R("FunctionStatusProxyService_000018"), FunctionCurrentStatus.FunctionName));
                    }
                    // This return leaves through the first try, so the action is skipped and the
                    // UnLock in the second finally never touches a lock held by someone else.
                    return;
                }
                else
                {
                    // The check above and this update run while statusLock is held, so only one
                    // caller at a time can see the row unlocked and lock it.
                    Lock(functionID, dataIDs);
                }
            }
            finally
            {
                // Frees the short distributed lock on every path, including when GetFunctionStatus
                // throws for an unknown id.
                statusLock.Dispose();
            }
            // Reached only after this caller has set IS_LOCKED to Y.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Releases the row whether the action succeeds or throws, so a failed action does
                // not leave the function blocked until it expires.
                UnLock(functionID);
            }
        }


        /// <summary>
        /// Wraps one QuantumLockManager for one operation. A factory or Init sets the key parts,
        /// Lock or LockByTimeOut takes the key or keys, and Dispose hands release to the manager.
        /// When groupKeys is set, every order or line in it is locked instead of the single key.
        /// </summary>
        public class QuantumLockManagerProxy : IDisposable
        {
            private QuantumLockManager manager;
            private string operation;
            /// <summary>
            /// When non-null, Lock and LockByTimeOut take one key per order or line in this list
            /// and ignore the single-key fields.
            /// </summary>
            List<OrderDetailAction> groupKeys;
            private string lockedOrderId;
            private string lockedSkuId;
            private decimal? lockedLineId;
            /// <summary>
            /// Kept only when a SKU id is given, see the main factory; Init clears it.
            /// </summary>
            private string lockedSkuRelatedOrderId;
            private string lockOtherInfoStr;

            private string whId;
            /// <summary>
            /// Chooses the wait time through GetTimeout. The constructor alone leaves it at NoWait,
            /// while the factories and Init default to RetyThreeTimes.
            /// </summary>
            private LockCondition condition;
            /// <summary>
            /// Lock expiry in milliseconds. When null, ExpireMillisecondTime reports one minute and
            /// LockByTimeOut passes no expiry.
            /// </summary>
            private int? expireTime;
            /// <summary>
            /// 是否联动锁定  条件修改下请检查所有调用的地方
            /// Default: false
            /// </summary>
            private bool isRelatedCondition;

            /// <summary>
            /// Millisecond units for SetExpireTime, for example SetExpireTime(5 * PerMinute) for
            /// five minutes.
            /// </summary>
            public const int PerDay = 1000 * 60 * 60 * 24;//每天
            public const int PerHour = 1000 * 60 * 60;//每小时
            public const int PerMinute = 1000 * 60;//每分钟
            public const int PerSecond = 1000;//每秒
            public const int PerMillisecond = 1;//每毫秒

            /// <summary>
            /// 根据不同的类型，确定过期时间
            /// </summary>
            /// <param name="expireTime"></param>
            public void SetExpireTime(int? expireTime = PerMinute)
            {
                // Passing null explicitly falls back to PerMinute in ExpireMillisecondTime.
                this.expireTime = expireTime;
            }
            /// <summary>
            /// 配置前需要先配置数据
            /// </summary>
            public void SetRelatedCondition(bool isRelatedCondition = true)
            {
                // Only chooses which message resource Lock and LockByTimeOut use when the key is
                // taken; it does not change the key.
                this.isRelatedCondition = isRelatedCondition;
            }
            /// <summary>
            /// The warehouse id is part of every key, so it must be set before locking for callers
            /// in different warehouses to use separate keys.
            /// </summary>
            public void SetWhId(string whId)
            {
                this.whId = whId;
            }
            public string UniqueKey { get; set; }
            /// <summary>
            /// Reuses the proxy for another order. It clears the SKU-related order and the recorded
            /// expiry, and keeps operation, warehouse, expireTime, DescrType and any groupKeys.
            /// </summary>
            public void Init(string orderId, decimal? lineId = null, LockCondition condition = LockCondition.RetyThreeTimes, string skuId = null, string otherInfoStr = null)
            {
                this.lockedOrderId = orderId;
                this.lockedLineId = lineId;
                this.lockedSkuId = skuId;
                this.lockedSkuRelatedOrderId = null;
                this.lockOtherInfoStr = otherInfoStr;
                this.condition = condition;
                this.expiredTime = null;
            }
            /// <summary>
            /// Defaults to one minute: null gives 60000 ms.
            /// </summary>
            public int ExpireMillisecondTime
            {
                get
                {
                    return expireTime ?? (PerMinute);
                }
            }
            public int ExpireSecondTime
            {
                get
                {
                    // Integer division drops the remainder, so 1500 ms gives 1 second.
                    return ExpireMillisecondTime / PerSecond;
                }
            }


            /// <summary>
            /// 定义描述类型，优先从该类型中解析描述信息
            /// 匹配流程：
            /// 自身描述类型->OrderOperationDesc->BillingOperationDesc->WaveOperationDesc
            /// </summary>
            private Type DescrType;

            /// <summary>
            /// Makes T the first and last type searched for a Description on the field named by the
            /// operation.
            /// </summary>
            public void SetDescrType<T>()
            {
                DescrType = typeof(T);
            }
            private string GetKey(string orderId, decimal? lineId, string skuId)
            {
                this.lockedOrderId = orderId;
                this.lockedLineId = lineId;
                this.lockedSkuId = skuId;
                // Line id and SKU id are written side by side with no separator between them.
                var key = string.Format("{0}|{1}-{2}{3},{4},{5};{6}", operation, orderId, lineId, skuId, whId, lockedSkuRelatedOrderId, lockOtherInfoStr);
                this.UniqueKey = key;
                return key;
            }

            /// <summary>
            /// Turns any exception from Lock, including the busy BusinessException, into false. A
            /// lock taken here stays held until Dispose.
            /// </summary>
            public bool IsLock()
            {
                try
                {
                    Lock();
                }
                catch
                {
                    return false;
                }
                return true;
            }
            public void Lock()
            {
                bool state = false;
                // Group mode waits 3000 ms for each key, whatever the condition.
                if (this.groupKeys != null)
                {
                    state = LockOrderDetails();
                }
                else
                {
                    // Wait time from condition; for example, the default RetyThreeTimes gives 6000
                    // ms for TryGetLockWithRenewal.
                    var timeout = GetTimeout();
                    if (expireTime.HasValue)
                    {
                        state = manager.TryGetLockWithRenewal(GetKey(lockedOrderId, lockedLineId, lockedSkuId), BuildTimeSpan(timeout)) != null;
                    }
                    else
                    {
                        state = manager.TryGetLockWithRenewal(GetKey(lockedOrderId, lockedLineId, lockedSkuId), BuildTimeSpan(timeout)) != null;
                    }
                }


                // From here to the end, Lock only builds a readable message and throws; nothing is
                // retried.
                if (!state)
                {

                    // Looks up the text that describes the operation. The search order is
                    // DescrType, then OrderOperationDesc, BillingOperationDesc, WaveOperationDesc,
                    // LoadOrderOperationDesc and ReceiptOperationDesc. If nothing matches, the raw
                    // operation name is used.
                    var operationDesc = operation;
                    FieldInfo fieldInfo = null;
                    if (DescrType != null)
                    {
                        // GetField with no binding flags finds public fields only, so the
                        // operation name must match a public field exactly.
                        fieldInfo = DescrType.GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(OrderOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(BillingOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(WaveOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(LoadOrderOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(ReceiptOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null && DescrType != null)//后续操作都没有匹配需要继续匹配自身定义类型
                    {
                        fieldInfo = DescrType.GetField(operation);
                    }

                    if (fieldInfo != null)
                    {
                        // Only a DescriptionAttribute declared directly on the field counts, and
                        // the first one wins.
                        object[] objs = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (objs != null && objs.Length > 0)
                        {
                            operationDesc = ((DescriptionAttribute)objs[0]).Description;
                        }
                    }

                    string tipMsg = null;
                    if (this.isRelatedCondition)
                    {
                        // Arguments: {0} order id, {1} localized description, {2} line text when a
                        // line id is set, {3} a colon when an order id is set, {4} SKU id or
                        // empty.
                        tipMsg = string.Format(C.R("FunctionStatusProxyService_000019"),
                            lockedOrderId, C.R(operationDesc),
                            lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                            !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty,
                            string.IsNullOrEmpty(lockedSkuId) ? string.Empty : (lockedSkuId ?? string.Empty));
                    }
                    else
                    {
                        tipMsg = string.Format(C.R("FunctionStatusProxyService_000021"),
                           lockedOrderId, C.R(operationDesc),
                           lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                           !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty,
                           string.IsNullOrEmpty(lockedSkuId) ? string.Empty : (lockedSkuId ?? string.Empty));
                    }

                    // Callers that want a bool instead of this exception use IsLock.
                    throw new BusinessException(tipMsg);
                }
            }
            /// <summary>
            /// 等待同时会过时??
            /// </summary>
            private bool LockOrderDetailsByTimeOut()
            {
                // Same walk as LockOrderDetails, but each key is taken with
                // TryGetLockWithExpiration, passing no expiry and a 3000 ms wait.
                DateTime now = DateTime.Now;
                foreach (var orderDetailAction in groupKeys)
                {
                    if (orderDetailAction.LineIds != null && orderDetailAction.LineIds.Count > 0)
                    {
                        foreach (var lineId in orderDetailAction.LineIds)
                        {
                            // Stops at the first key it cannot take. Keys already taken stay with
                            // the manager until Dispose.
                            var subState = manager.TryGetLockWithExpiration(GetKey(orderDetailAction.OrderId, lineId, lockedSkuId), null, BuildTimeSpan(3000)) != null;
                            if (!subState)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {

                        var subState = manager.TryGetLockWithExpiration(GetKey(orderDetailAction.OrderId, orderDetailAction.LineId, lockedSkuId), null, BuildTimeSpan(3000)) != null;
                        if (!subState)
                        {
                            return false;
                        }
                    }
                }
                // This check runs only after every key was taken, so it throws on slowness even
                // though all locks are then held.
                if ((DateTime.Now - now).TotalSeconds > 30)
                {
                    throw new BusinessException(string.Format(C.R("FunctionStatusProxyService_000022"),
                         lockedOrderId, C.R(operation),
                         lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                         !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty));
                }
                return true;
            }
            /// <summary>
            /// 加解锁由调用做处理，此方法一般用于其他条件锁
            /// </summary>
            public void LockByTimeOut()
            {
                // Like Lock, but a single key can carry an expiry: when expireTime is set, it is
                // passed as the expiry and the condition wait as the wait. Group mode still goes
                // through LockOrderDetails.
                bool state = false;
                if (this.groupKeys != null)
                {
                    state = LockOrderDetails();
                }
                else
                {
                    var timeout = GetTimeout();
                    if (expireTime.HasValue)
                    {
                        state = manager.TryGetLockWithExpiration(GetKey(lockedOrderId, lockedLineId, lockedSkuId), BuildTimeSpan(expireTime.Value), BuildTimeSpan(timeout)) != null;
                    }
                    else
                    {
                        // With no expireTime, no expiry is passed and only the wait from condition
                        // applies.
                        state = manager.TryGetLockWithExpiration(GetKey(lockedOrderId, lockedLineId, lockedSkuId), null, BuildTimeSpan(timeout)) != null;
                    }
                }


                if (!state)
                {

                    // Same description search and message as in Lock, so a change to one should be
                    // made in both.
                    var operationDesc = operation;
                    FieldInfo fieldInfo = null;
                    if (DescrType != null)
                    {
                        fieldInfo = DescrType.GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(OrderOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(BillingOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(WaveOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(LoadOrderOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(ReceiptOperationDesc).GetField(operation);
                    }
                    if (fieldInfo == null && DescrType != null)//后续操作都没有匹配需要继续匹配自身定义类型
                    {
                        fieldInfo = DescrType.GetField(operation);
                    }

                    if (fieldInfo != null)
                    {
                        object[] objs = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (objs != null && objs.Length > 0)
                        {
                            operationDesc = ((DescriptionAttribute)objs[0]).Description;
                        }
                    }

                    string tipMsg = null;
                    if (this.isRelatedCondition)
                    {
                        tipMsg = string.Format(C.R("FunctionStatusProxyService_000019"),
                            lockedOrderId, C.R(operationDesc),
                            lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                            !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty, string.IsNullOrEmpty(lockedSkuId) ? string.Empty : (lockedSkuId ?? string.Empty));
                    }
                    else
                    {
                        tipMsg = string.Format(C.R("FunctionStatusProxyService_000021"),
                           lockedOrderId, C.R(operationDesc),
                           lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                           !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty, string.IsNullOrEmpty(lockedSkuId) ? string.Empty : (lockedSkuId ?? string.Empty));
                    }

                    throw new BusinessException(tipMsg);
                }
            }


            /// <summary>
            /// Maps condition to a wait in milliseconds: NoWait 0, RetryOneHundredMillisecond 150,
            /// RetryPerSecond 1000, RetryOneTimes 3000, RetyThreeTimes 6000. Any other value gives
            /// 0.
            /// </summary>
            private int GetTimeout()
            {
                int timeout = 0;
                switch (condition)
                {
                    case LockCondition.NoWait:
                        timeout = 0;
                        break;
                    case LockCondition.RetryOneTimes:
                        timeout = 3000;
                        break;
                    case LockCondition.RetyThreeTimes:
                        timeout = 6000;
                        break;
                    case LockCondition.RetryOneHundredMillisecond:
                        timeout = 150;
                        break;
                    case LockCondition.RetryPerSecond:
                        timeout = PerSecond;
                        break;
                }
                return timeout;
            }
            /// <summary>
            /// Returns a nullable TimeSpan so the value can go straight into the manager's optional
            /// TimeSpan arguments.
            /// </summary>
            private TimeSpan? BuildTimeSpan(int milliseconds)
            {
                return TimeSpan.FromMilliseconds(milliseconds);
            }

            /// <summary>
            /// Locks every entry in groupKeys in list order, 3000 ms wait each. An order with a
            /// non-empty LineIds list gets one key per line; otherwise its single LineId is used,
            /// which may be null and lock the whole order. The SKU part is the proxy's lockedSkuId
            /// for every key.
            /// </summary>
            private bool LockOrderDetails()
            {
                DateTime now = DateTime.Now;//怀疑会出现循环加锁的情况，所以加30秒超时,其实应该按照订单获取明细，然后建锁
                foreach (var orderDetailAction in groupKeys)
                {
                    if (orderDetailAction.LineIds != null && orderDetailAction.LineIds.Count > 0)
                    {
                        foreach (var lineId in orderDetailAction.LineIds)
                        {
                            // Returns false on the first failure, and Lock then throws. Keys taken
                            // before it are not released here.
                            var subState = manager.TryGetLockWithRenewal(GetKey(orderDetailAction.OrderId, lineId, lockedSkuId), BuildTimeSpan(3000)) != null;
                            if (!subState)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {

                        var subState = manager.TryGetLockWithRenewal(GetKey(orderDetailAction.OrderId, orderDetailAction.LineId, lockedSkuId), BuildTimeSpan(3000)) != null;
                        if (!subState)
                        {
                            return false;
                        }
                    }
                }
                // Total time is checked only after all keys succeeded: more than 30 seconds
                // throws, even though every lock is then held.
                if ((DateTime.Now - now).TotalSeconds > 30)
                {
                    throw new BusinessException(string.Format(C.R("FunctionStatusProxyService_000022"),
                         lockedOrderId, C.R(operation),
                         lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                         !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty));
                }
                return true;
            }

            public static string GetOtherInfo(Dictionary<string, string> otherInfos)
            {
                // Builds the extra info text; the entries a=1 and b=2 give a:1,b:2, and an empty
                // dictionary gives empty text.
                return string.Join(",", otherInfos.Select(n => GetOtherInfo(n)));
            }
            public static string GetOtherInfo(string key, string val)
            {
                return GetOtherInfo(new KeyValuePair<string, string>(key, val));
            }
            public static string GetOtherInfo(KeyValuePair<string, string> otherInfo)
            {
                return otherInfo.Key + ":" + otherInfo.Value;
            }
            /// <summary>
            /// A lock put together step by step: the function (operation) and the keys (order ids) it locks.
            /// </summary>
            public static QuantumLockBuilder GetQuantumLockBuilder()
            {
                return new QuantumLockBuilder();
            }

            /// <summary>
            /// Collects an operation and order ids, then picks single-key or group mode in Build.
            /// </summary>
            public class QuantumLockBuilder
            {
                private string operation;
                /// <summary>
                /// WithKeys adds to this list, so several calls accumulate keys.
                /// </summary>
                private List<string> keys = new List<string>();

                public QuantumLockBuilder WithFunction(string operation)
                {
                    this.operation = operation;
                    return this;
                }

                public QuantumLockBuilder WithKeys(params string[] keys)
                {
                    this.keys.AddRange(keys);
                    return this;
                }

                public QuantumLockManagerProxy Build()
                {
                    // Exactly one key gives a single-order proxy with the default RetyThreeTimes
                    // wait. Zero or several keys give group mode, one entry per order with no line
                    // id. With zero keys the group is empty, so Lock takes nothing and succeeds.
                    return keys.Count == 1 ? GetQuantumLockManager(operation, keys[0])
                        : GetQuantumLockManager(operation, keys.Select(k => new OrderDetailAction { OrderId = k }).ToList());
                }
            }

            /// <summary>
            /// Group mode: the single-key fields stay unset, and the waits come from
            /// LockOrderDetails rather than condition.
            /// </summary>
            public static QuantumLockManagerProxy GetQuantumLockManager(string operation, List<OrderDetailAction> groupKeys)
            {
                var manager = new QuantumLockManagerProxy(operation);
                manager.groupKeys = groupKeys;
                return manager;
            }

            public static QuantumLockManagerProxy GetQuantumLockManager(string operation, string orderId = null, decimal? lineId = null, LockCondition condition = LockCondition.RetyThreeTimes, string skuId = null, string skuRelatedOrderId = null, string otherInfoStr = null, string location = null)
            {
                var manager = new QuantumLockManagerProxy(operation);
                manager.lockedOrderId = orderId;
                manager.lockedLineId = lineId;
                manager.condition = condition;
                manager.lockedSkuId = skuId;
                // Without a SKU id, skuRelatedOrderId is ignored and the key keeps its slot empty.
                if (!string.IsNullOrEmpty(skuId))
                {
                    manager.lockedSkuRelatedOrderId = skuRelatedOrderId;
                }
                // A location (pallet, SKU place) joins the key after the other info, so locks on
                // different locations of one order do not wait for each other.
                manager.lockOtherInfoStr = string.IsNullOrEmpty(location) ? otherInfoStr : otherInfoStr + "@" + location;
                return manager;
            }

            public static QuantumLockManagerProxy GetQuantumLockManager<T>(string operation, string orderId = null, decimal? lineId = null, LockCondition condition = LockCondition.RetyThreeTimes, string skuId = null, string otherInfoStr = null)
            {
                // No SKU-related order is passed here, so that key slot stays empty.
                var manager = GetQuantumLockManager(operation, orderId, lineId, condition, skuId, null, otherInfoStr);
                manager.SetDescrType<T>();
                return manager;
            }
            /// <summary>
            /// The same lock with the wait condition named lockCondition, for the operation alone.
            /// </summary>
            public static QuantumLockManagerProxy GetQuantumLockManager(string operation, LockCondition lockCondition, string orderId = null, decimal? lineId = null, string skuId = null, string skuRelatedOrderId = null, string otherInfoStr = null)
            {
                // Puts the wait condition before the order, for operation-only locks; it forwards
                // to the main factory unchanged.
                return GetQuantumLockManager(operation, orderId, lineId, lockCondition, skuId, skuRelatedOrderId, otherInfoStr);
            }

            /// <summary>
            /// The same lock with the wait condition named lockCondition, for an order.
            /// </summary>
            public static QuantumLockManagerProxy GetQuantumLockManager(string operation, string orderId, LockCondition lockCondition, decimal? lineId = null, string skuId = null, string skuRelatedOrderId = null, string otherInfoStr = null)
            {
                // Order first, then the wait condition; it forwards to the main factory in the
                // same way.
                return GetQuantumLockManager(operation, orderId, lineId, lockCondition, skuId, skuRelatedOrderId, otherInfoStr);
            }

            public QuantumLockManagerProxy(string operation)
            {
                // Every proxy gets its own manager, so locks taken through one proxy are released
                // through that proxy's Dispose.
                manager = new QuantumLockManager();
                this.operation = operation;
            }


            /// <summary>
            /// No other member here releases what Lock or LockByTimeOut took; that is left to the
            /// manager's Dispose, so callers should dispose the proxy, typically with using.
            /// </summary>
            public void Dispose()
            {
                if (manager != null)
                {
                    manager.Dispose();
                }
            }
            /// <summary>
            /// 记录占用的大概时间
            /// </summary>
            DateTime? expiredTime;

            public void RecordExpired()
            {
                // Marks a time 10 seconds before the expiry, so with the default one minute it is
                // 50 seconds from now. With an expiry under 10 seconds, the mark is already in the
                // past.
                this.expiredTime = DateTime.Now.AddSeconds(this.ExpireSecondTime - 10);
            }
            public bool IsExpired
            {
                get
                {
                    // False until RecordExpired has been called; Init clears the mark again.
                    if (this.expiredTime.HasValue)
                    {
                        return DateTime.Now > this.expiredTime;
                    }
                    return false;
                }
            }
            /// <summary>
            /// GetTimeout gives each value its wait time. The numbers are stored values, so
            /// renumbering changes what stored or cast values mean.
            /// </summary>
            public enum LockCondition
            {
                NoWait = 0,
                RetyThreeTimes = 1,
                RetryOneTimes = 2,
                RetryOneHundredMillisecond = 3,
                RetryPerSecond = 4,
            }

            /// <summary>
            /// Operation names of locks (the name is the operation).
            /// </summary>
            public static class LockType
            {
                /// <summary>
                /// These values are operation names and end up as the first part of a lock key.
                /// </summary>
                public const string QcDetailOnekeyConfirm = "QcDetailOnekeyConfirm";
                public const string QcDetailSplitAndCreateShippingAutoProcess = "QcDetailSplitAndCreateShippingAutoProcess";
                public const string QcProcessing = "QcProcessing";
            }

            /// <summary>
            /// Operation names of locks by mode.
            /// </summary>
            public static class LockModeType
            {
                /// <summary>
                /// Used as an operation name, that is, as the first part of a key.
                /// </summary>
                public const string Shipping = "Shipping";
            }

            /// <summary>
            /// Operation keys of locks, used by name.
            /// </summary>
            public enum LockArgsKeys
            {
                /// <summary>
                /// The member name is the operation key, for use through nameof or ToString.
                /// </summary>
                ShippingStockupConfirmPick,
            }
        }

        /// <summary>
        /// Marks an operation on an order or line as in use through a shared cache counter rather
        /// than a lock. Users call Increment and, through Dispose, decrement again. A caller that
        /// needs the key idle calls MakesureNoUsing, which waits for the count to reach zero and
        /// throws if it does not.
        /// </summary>
        public class QuantumAtomicCacheManagerProxy : IDisposable
        {
            private ICache cache;
            private string operation;
            /// <summary>
            /// When set, MakesureNoUsing shows this text and skips the attribute lookup.
            /// </summary>
            private string operatorDescr;

            public void SetOperatorDescr(string operatorDescr)
            {
                this.operatorDescr = operatorDescr;
            }
            private string whId;
            /// <summary>
            /// Lifetime passed to cache.Increment. The factories and Init default it to five
            /// minutes; the constructor alone leaves it zero.
            /// </summary>
            private TimeSpan timeSpan;
            private string cacheOrderId;
            private decimal? cacheLineId;
            /// <summary>
            /// When true, Dispose decrements every key this instance incremented. The factories set
            /// it (true by default), and MakesureNoUsing turns it off.
            /// </summary>
            private bool autoDecrement;


            /// <summary>
            /// One entry per Increment call, so two increments on one key are undone by two
            /// decrements.
            /// </summary>
            private List<string> _uniqueKey = new List<string>();
            public QuantumAtomicCacheManagerProxy(string operation)
            {
                cache = CacheManager.GetCache();

                this.operation = operation;
            }
            public string UniqueKey { get; private set; }
            public void SetWhId(string whId)
            {
                this.whId = whId;
            }
            /// <summary>
            /// The value is in minutes; null means five minutes.
            /// </summary>
            public void SetTimeOut(int? timeOutMinutes)
            {
                if (timeOutMinutes == null)
                    timeSpan = new TimeSpan(0, 0, 5, 0);
                else
                    timeSpan = new TimeSpan(0, 0, timeOutMinutes.Value, 0);
            }
            /// <summary>
            /// Points the proxy at another order or line, resets the lifetime, and clears any
            /// custom operator description.
            /// </summary>
            public void Init(string orderId, decimal? lineId = null, int? timeOutMinutes = null)
            {
                cacheOrderId = orderId;
                cacheLineId = lineId;
                if (timeOutMinutes == null)
                    timeSpan = new TimeSpan(0, 0, 5, 0);
                else
                    timeSpan = new TimeSpan(0, 0, timeOutMinutes.Value, 0);
                this.operatorDescr = null;
            }
            private string GetKey(string orderId, decimal? lineId)
            {
                cacheOrderId = orderId;
                cacheLineId = lineId;
                string key = string.Format("{0}|{1}-{2},{3}", operation, orderId, lineId, whId);
                this.UniqueKey = key;
                return key;
            }
            /// <summary>
            /// 定义描述类型，优先从该类型中解析描述信息
            /// 匹配流程：自身描述类型
            /// </summary>
            private Type lockDescType;

            /// <summary>
            /// Private, so only the generic factory sets the type used to describe the operation.
            /// </summary>
            private void SetDescrType<T>()
            {
                lockDescType = typeof(T);
            }
            /// <summary>
            /// Usual entry point. It sets order, line and lifetime, and turns on auto decrement
            /// unless told otherwise.
            /// </summary>
            public static QuantumAtomicCacheManagerProxy GetQuantumAtomicCacheManager(string operation, string orderId, decimal? lineId = null,
                int? timeOutMinutes = null, bool isAutoDecrement = true)
            {
                var manager = new QuantumAtomicCacheManagerProxy(operation);
                manager.cacheOrderId = orderId;
                manager.cacheLineId = lineId;
                if (timeOutMinutes == null)
                    manager.timeSpan = new TimeSpan(0, 0, 5, 0);
                else
                    manager.timeSpan = new TimeSpan(0, 0, timeOutMinutes.Value, 0);
                manager.autoDecrement = isAutoDecrement;
                return manager;
            }
            /// <summary>
            /// 重载上级方法
            /// </summary>
            /// <typeparam name="T"></typeparam>
            /// <param name="operation"></param>
            /// <param name="orderId"></param>
            /// <param name="lineId"></param>
            /// <param name="timeOutMinutes"></param>
            /// <returns></returns>
            public static QuantumAtomicCacheManagerProxy GetQuantumAtomicCacheManager<T>(string operation, string orderId = null, decimal? lineId = null, int? timeOutMinutes = null)
            {
                // Same as the plain factory with auto decrement on, plus the description type.
                var manager = GetQuantumAtomicCacheManager(operation, orderId, lineId, timeOutMinutes, true);
                manager.SetDescrType<T>();
                return manager;
            }
            public void Increment()
            {
                // Adds one user to the key and refreshes its lifetime, then records the key so
                // Dispose can undo it.
                cache.Increment(GetKey(cacheOrderId, cacheLineId), timeSpan);
                _uniqueKey.Add(UniqueKey);
            }
            public long GetAtomic()
            {
                // Current count for the key; zero or less means no user is registered.
                return cache.GetAtomicKey(GetKey(cacheOrderId, cacheLineId));
            }

            /// <summary>
            /// Only three conditions are mapped: NoWait 0, RetryOneTimes 3000 ms and RetyThreeTimes
            /// 6000 ms. Any other condition gives a zero wait.
            /// </summary>
            private TimeSpan GetTimeout(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition condition)
            {
                int timeout = 0;
                switch (condition)
                {
                    case FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait:
                        timeout = 0;
                        break;
                    case FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes:
                        timeout = 3000;
                        break;
                    case FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes:
                        timeout = 6000;
                        break;
                }
                return new TimeSpan(0, 0, 0, 0, timeout);
            }

            /// <summary>
            /// Waits until no other user holds the key. It reads the count, sleeps 50 ms while it
            /// is positive, and spends the wait budget until it runs out. For example,
            /// RetryOneTimes allows up to 60 sleeps of 50 ms.
            /// </summary>
            public void MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition condition)
            {
                // Turned off first, so Dispose will not decrement any key this instance
                // incremented, before or after this call.
                this.autoDecrement = false;
                var timeSpan = GetTimeout(condition);
                var sliceTime = new TimeSpan(0, 0, 0, 0, 50);
                long key = 0;
                // A do-while reads at least once. With NoWait a busy key still costs one 50 ms
                // sleep, then the budget is zero and the loop ends.
                do
                {
                    key = GetAtomic();
                    if (key > 0)
                    {
                        Thread.Sleep(sliceTime);
                        if (timeSpan > sliceTime)
                        {
                            timeSpan -= sliceTime;
                        }
                        else
                        {
                            // The last slice brings the budget to exactly zero, which ends the
                            // loop.
                            timeSpan -= timeSpan;
                        }
                    }
                }
                while (timeSpan.TotalMilliseconds > 0 && key > 0);
                // Still busy after the wait, so it builds a message and throws instead of
                // returning.
                if (key > 0)
                {
                    string operationDesc = null;
                    if (!string.IsNullOrEmpty(this.operatorDescr))
                    {
                        operationDesc = this.operatorDescr;
                    }
                    else
                    {
                        // Without an operator description, it takes the Description on the field
                        // named by the operation in lockDescType, and otherwise the raw operation
                        // name.
                        operationDesc = operation;
                        FieldInfo fieldInfo = null;
                        if (lockDescType != null)
                        {
                            fieldInfo = lockDescType.GetField(operation);
                        }

                        if (fieldInfo != null)
                        {
                            object[] objs = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                            if (objs != null && objs.Length > 0)
                            {
                                operationDesc = ((DescriptionAttribute)objs[0]).Description;
                            }
                        }
                    }


                    // Placeholders: {0} order id, {3} a colon when an order id is set, {2} an item
                    // word when a line id is set, {1} the localized description.
                    throw new BusinessException(C.R(string.Format("{0}{3}{2}正在{1},请重试", cacheOrderId, C.R(operationDesc), cacheLineId.HasValue ? "该货品" : string.Empty, !string.IsNullOrEmpty(cacheOrderId) ? ":" : string.Empty)));
                }

            }

            /// <summary>
            /// Undoes each recorded Increment when auto decrement is on. Decrement gets no lifetime
            /// argument.
            /// </summary>
            public void Dispose()
            {
                if (cache != null)
                {
                    if (this.autoDecrement)
                    {
                        foreach (var key in _uniqueKey)
                        {
                            cache.Decrement(key, null);
                        }
                    }
                }
            }


        }
    }
}
