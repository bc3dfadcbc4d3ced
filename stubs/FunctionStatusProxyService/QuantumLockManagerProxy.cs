// Stand-in for the outside library FunctionStatusProxyService (the suite's lock service), which no registry
// serves: the lock proxy the files call, built on the framework's distributed lock
// (Quantum.FrameWorkCore.DistributedLock.QuantumLockManager). One lock key is made of operation, order, line,
// SKU, warehouse, the SKU's related order and extra info; Dispose releases what was taken, so use it inside
// a using block.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.DistributedLock;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace FunctionStatusProxyService
{
    public class QuantumLockManagerProxy : IDisposable
    {
        /// <summary>Milliseconds, for SetExpireTime.</summary>
        public const int PerDay = 1000 * 60 * 60 * 24;
        public const int PerHour = 1000 * 60 * 60;
        public const int PerMinute = 1000 * 60;
        public const int PerSecond = 1000;
        public const int PerMillisecond = 1;

        private readonly QuantumLockManager manager;
        private readonly string operation;
        private List<GroupKey> groupKeys;
        private string lockedOrderId;
        private decimal? lockedLineId;
        private string lockedSkuId;
        private string lockedSkuRelatedOrderId;
        private string lockOtherInfoStr;
        private string whId;
        private LockCondition condition = LockCondition.RetyThreeTimes;
        private int? expireTime;
        private bool isRelatedCondition;
        private Type descrType;
        private DateTime? expiredTime;

        public QuantumLockManagerProxy(string operation)
        {
            manager = new QuantumLockManager();
            this.operation = operation;
        }

        public string UniqueKey { get; set; }

        /// <summary>Lock lifetime in milliseconds, used by LockByTimeOut; unset means one minute.</summary>
        public void SetExpireTime(int? expireTime = PerMinute)
        {
            this.expireTime = expireTime;
        }

        /// <summary>Only chooses which busy message is shown; the key is the same.</summary>
        public void SetRelatedCondition(bool isRelatedCondition = true)
        {
            this.isRelatedCondition = isRelatedCondition;
        }

        public void SetWhId(string whId)
        {
            this.whId = whId;
        }

        public void SetDescrType<T>()
        {
            descrType = typeof(T);
        }

        /// <summary>
        /// Points the proxy at another target. retryscondition or condition, when given, wins over lockCondition;
        /// robj, when given with no skuId, stands for the SKU in the key.
        /// </summary>
        public void Init(string orderId, decimal? lineId = null, LockCondition lockCondition = LockCondition.RetyThreeTimes, string skuId = null,
            string otherInfoStr = null, LockCondition? retryscondition = null, object robj = null, LockCondition? condition = null)
        {
            lockedOrderId = orderId;
            lockedLineId = lineId;
            lockedSkuId = skuId ?? robj?.ToString();
            lockedSkuRelatedOrderId = null;
            lockOtherInfoStr = otherInfoStr;
            this.condition = retryscondition ?? condition ?? lockCondition;
            expiredTime = null;
        }

        public int ExpireMillisecondTime
        {
            get { return expireTime ?? PerMinute; }
        }

        public int ExpireSecondTime
        {
            get { return ExpireMillisecondTime / PerSecond; }
        }

        /// <summary>Takes the lock; false when it could not be had.</summary>
        public bool IsLock()
        {
            try
            {
                Lock();
            }
            catch (BusinessException)
            {
                return false;
            }
            return true;
        }

        /// <summary>Takes the lock, waiting as long as the condition allows; throws BusinessException when busy.</summary>
        public void Lock()
        {
            bool state;
            if (groupKeys != null)
                state = LockGroup((key, wait) => manager.TryGetLockWithRenewal(key, wait) != null);
            else
                state = manager.TryGetLockWithRenewal(GetKey(lockedOrderId, lockedLineId, lockedSkuId), TimeSpan.FromMilliseconds(GetTimeout())) != null;
            if (!state)
                throw new BusinessException(BusyMessage());
        }

        /// <summary>Works in the given warehouse, then takes the lock as <see cref="Lock()"/> does.</summary>
        public void Lock(string whId)
        {
            SetWhId(whId);
            Lock();
        }

        /// <summary>Takes the lock with the expire time as its lifetime, so it ends by itself.</summary>
        public void LockByTimeOut()
        {
            bool state;
            TimeSpan? lifetime = expireTime.HasValue ? TimeSpan.FromMilliseconds(expireTime.Value) : (TimeSpan?)null;
            if (groupKeys != null)
                state = LockGroup((key, wait) => manager.TryGetLockWithExpiration(key, lifetime, wait) != null);
            else
                state = manager.TryGetLockWithExpiration(GetKey(lockedOrderId, lockedLineId, lockedSkuId), lifetime, TimeSpan.FromMilliseconds(GetTimeout())) != null;
            if (!state)
                throw new BusinessException(BusyMessage());
        }

        /// <summary>Notes when the lock is about to run out: ten seconds before its lifetime ends.</summary>
        public void RecordExpired()
        {
            expiredTime = DateTime.Now.AddSeconds(ExpireSecondTime - 10);
        }

        public bool IsExpired
        {
            get { return expiredTime.HasValue && DateTime.Now > expiredTime.Value; }
        }

        public void Dispose()
        {
            manager.Dispose();
        }

        public static string GetOtherInfo(Dictionary<string, string> otherInfos)
        {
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
        /// One lock over several order lines: each element gives OrderId and LineId or LineIds (read by name, so
        /// the callers' own order-line records can be passed).
        /// </summary>
        public static QuantumLockManagerProxy GetQuantumLockManager(string operation, IEnumerable groupKeys)
        {
            var proxy = new QuantumLockManagerProxy(operation);
            proxy.groupKeys = new List<GroupKey>();
            foreach (var item in groupKeys ?? new object[0])
                if (item != null)
                    proxy.groupKeys.Add(GroupKey.From(item));
            return proxy;
        }

        public static QuantumLockManagerProxy GetQuantumLockManager(string operation, string orderId = null, decimal? lineId = null,
            LockCondition lockCondition = LockCondition.RetyThreeTimes, string skuId = null, string skuRelatedOrderId = null,
            string otherInfoStr = null, object robj = null, string location = null, LockCondition? condition = null)
        {
            var proxy = new QuantumLockManagerProxy(operation);
            proxy.lockedOrderId = orderId;
            proxy.lockedLineId = lineId;
            // condition, when given, stands for lockCondition.
            proxy.condition = condition ?? lockCondition;
            proxy.lockedSkuId = skuId ?? robj?.ToString();
            // The related order joins the key only when a SKU is given.
            if (!string.IsNullOrEmpty(proxy.lockedSkuId))
                proxy.lockedSkuRelatedOrderId = skuRelatedOrderId;
            // A location (pallet, SKU place) joins the key after the other info, so locks on different
            // locations of one order do not wait for each other.
            proxy.lockOtherInfoStr = string.IsNullOrEmpty(location) ? otherInfoStr : otherInfoStr + "@" + location;
            return proxy;
        }

        public static QuantumLockManagerProxy GetQuantumLockManager<T>(string operation, string orderId = null, decimal? lineId = null,
            LockCondition lockCondition = LockCondition.RetyThreeTimes, string skuId = null, string otherInfoStr = null, LockCondition? condition = null)
        {
            var proxy = GetQuantumLockManager(operation, orderId, lineId, condition ?? lockCondition, skuId, null, otherInfoStr);
            proxy.SetDescrType<T>();
            return proxy;
        }

        private string GetKey(string orderId, decimal? lineId, string skuId)
        {
            lockedOrderId = orderId;
            lockedLineId = lineId;
            lockedSkuId = skuId;
            // e.g. operation "Pick", order "O1", line 2, warehouse "W1": "Pick|O1-2,W1,;"
            var key = string.Format("{0}|{1}-{2}{3},{4},{5};{6}", operation, orderId, lineId, skuId, whId, lockedSkuRelatedOrderId, lockOtherInfoStr);
            UniqueKey = key;
            return key;
        }

        /// <summary>Milliseconds to wait for the lock.</summary>
        private int GetTimeout()
        {
            switch (condition)
            {
                case LockCondition.RetryOneTimes:
                    return 3000;
                case LockCondition.RetyThreeTimes:
                case LockCondition.Global:
                case LockCondition.AND:
                    return 6000;
                case LockCondition.RetryOneHundredMillisecond:
                    return 150;
                case LockCondition.RetryPerSecond:
                    return PerSecond;
                case LockCondition.Wait:
                    // Waits as long as a holder may keep the lock.
                    return ExpireMillisecondTime;
                default:
                    return 0;
            }
        }

        /// <summary>Locks the lines one by one, waiting up to three seconds each (not at all for AnyOfList); false at the first that is busy.</summary>
        private bool LockGroup(Func<string, TimeSpan?, bool> take)
        {
            var started = DateTime.Now;
            foreach (var group in groupKeys)
            {
                var lines = group.LineIds != null && group.LineIds.Count > 0 ? group.LineIds.Select(l => (decimal?)l).ToList() : new List<decimal?> { group.LineId };
                foreach (var line in lines)
                    if (!take(GetKey(group.OrderId, line, lockedSkuId), TimeSpan.FromMilliseconds(condition == LockCondition.AnyOfList ? 0 : 3000)))
                        return false;
            }
            if ((DateTime.Now - started).TotalSeconds > 30)
                throw new BusinessException(string.Format(C.R("FunctionStatusProxyService_000022"),
                    lockedOrderId, C.R(operation),
                    lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                    !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty));
            return true;
        }

        private string BusyMessage()
        {
            var operationDesc = operation;
            var field = descrType?.GetField(operation);
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            if (attribute != null)
                operationDesc = attribute.Description;
            return string.Format(C.R(isRelatedCondition ? "FunctionStatusProxyService_000019" : "FunctionStatusProxyService_000021"),
                lockedOrderId, C.R(operationDesc),
                lockedLineId.HasValue ? C.R("FunctionStatusProxyService_000020") : string.Empty,
                !string.IsNullOrEmpty(lockedOrderId) ? ":" : string.Empty,
                lockedSkuId ?? string.Empty);
        }

        public enum LockCondition
        {
            NoWait = 0,
            RetyThreeTimes = 1,
            RetryOneTimes = 2,
            RetryOneHundredMillisecond = 3,
            RetryPerSecond = 4,
            /// <summary>Waits until the lock is free, up to the lock's lifetime.</summary>
            Wait = 5,
            /// <summary>Busy at once when any key of the list is held: no waiting.</summary>
            AnyOfList = 6,
            /// <summary>One lock of the operation for the whole warehouse (no order key); waits as RetyThreeTimes does.</summary>
            Global = 7,
            /// <summary>The key joins those this proxy already holds (one per Init and Lock, all kept until release); waits as RetyThreeTimes does.</summary>
            AND = 8,
        }

        /// <summary>Operations locked by name (the name is the lock's operation).</summary>
        public enum LockArgsKeys
        {
            ShippingStockupConfirmPick,
        }

        /// <summary>Operation names the files lock under.</summary>
        public static class LockKey
        {
            public const string LoadShiped = "LoadShiped";
            public const string SkuReplacePrcocess = "SkuReplacePrcocess";
            public const string ReceiptSkuReplacePrcocess = "ReceiptSkuReplacePrcocess";
            public const string Receiving = "Receiving";
        }

        /// <summary>One order, or some of its lines, of a group lock.</summary>
        private class GroupKey
        {
            public string OrderId;
            public decimal? LineId;
            public List<decimal> LineIds;

            public static GroupKey From(object item)
            {
                var type = item.GetType();
                object Read(string name) => type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);
                var lineIds = Read("LineIds") as IEnumerable;
                return new GroupKey
                {
                    OrderId = Read("OrderId")?.ToString(),
                    LineId = Read("LineId") is object l ? Convert.ToDecimal(l) : (decimal?)null,
                    LineIds = lineIds?.Cast<object>().Where(x => x != null).Select(Convert.ToDecimal).ToList()
                };
            }
        }
    }
}
