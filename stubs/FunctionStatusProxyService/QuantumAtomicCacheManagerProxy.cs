// Stand-in for the outside library FunctionStatusProxyService (the suite's lock service), which no registry
// serves: a counter per operation, order, line and warehouse kept in the framework's shared cache
// (Quantum.FrameWorkCore.Cache). Work in progress counts itself up with Increment and is counted back down
// on Dispose; MakesureNoUsing waits until nobody counts and throws BusinessException when the wait runs out.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace FunctionStatusProxyService
{
    public class QuantumAtomicCacheManagerProxy : IDisposable
    {
        private readonly ICache cache;
        private readonly string operation;
        private readonly List<string> incrementedKeys = new List<string>();
        private string operatorDescr;
        private string whId;
        private TimeSpan timeSpan = TimeSpan.FromMinutes(5);
        private string cacheOrderId;
        private decimal? cacheLineId;
        private bool autoDecrement = true;
        private Type lockDescType;

        public QuantumAtomicCacheManagerProxy(string operation)
        {
            cache = CacheManager.GetCache();
            this.operation = operation;
        }

        public string UniqueKey { get; private set; }

        public void SetOperatorDescr(string operatorDescr)
        {
            this.operatorDescr = operatorDescr;
        }

        public void SetWhId(string whId)
        {
            this.whId = whId;
        }

        /// <summary>The counter's lifetime in minutes; null gives five.</summary>
        public void SetTimeOut(int? timeOutMinutes)
        {
            timeSpan = TimeSpan.FromMinutes(timeOutMinutes ?? 5);
        }

        /// <summary>Points the counter at another order and line; timeOut is its lifetime in minutes (null gives five).</summary>
        public void Init(string orderId, decimal? lineId = null, int? timeOut = null)
        {
            cacheOrderId = orderId;
            cacheLineId = lineId;
            timeSpan = TimeSpan.FromMinutes(timeOut ?? 5);
            operatorDescr = null;
        }

        public static QuantumAtomicCacheManagerProxy GetQuantumAtomicCacheManager(string operation, string orderId = null, decimal? lineId = null,
            int? timeOutMinutes = null, bool isAutoDecrement = true)
        {
            var manager = new QuantumAtomicCacheManagerProxy(operation);
            manager.cacheOrderId = orderId;
            manager.cacheLineId = lineId;
            manager.timeSpan = TimeSpan.FromMinutes(timeOutMinutes ?? 5);
            manager.autoDecrement = isAutoDecrement;
            return manager;
        }

        public static QuantumAtomicCacheManagerProxy GetQuantumAtomicCacheManager<T>(string operation, string orderId = null, decimal? lineId = null, int? timeOutMinutes = null)
        {
            var manager = GetQuantumAtomicCacheManager(operation, orderId, lineId, timeOutMinutes, true);
            manager.lockDescType = typeof(T);
            return manager;
        }

        public void Increment()
        {
            cache.Increment(GetKey(), timeSpan);
            incrementedKeys.Add(UniqueKey);
        }

        public long GetAtomic()
        {
            return cache.GetAtomicKey(GetKey());
        }

        /// <summary>
        /// Waits, polling every 50 ms, until the counter is zero or the condition's wait is used up (NoWait
        /// reads once); throws BusinessException when it is still in use. From this call on, this instance's
        /// own Increments are not undone on Dispose.
        /// </summary>
        public void MakesureNoUsing(QuantumLockManagerProxy.LockCondition condition = QuantumLockManagerProxy.LockCondition.RetryOneTimes)
        {
            autoDecrement = false;
            var remaining = GetTimeout(condition);
            var slice = TimeSpan.FromMilliseconds(50);
            long count;
            while (true)
            {
                count = GetAtomic();
                if (count <= 0 || remaining <= TimeSpan.Zero)
                    break;
                Thread.Sleep(slice);
                remaining -= remaining > slice ? slice : remaining;
            }
            if (count > 0)
            {
                var operationDesc = operatorDescr;
                if (string.IsNullOrEmpty(operationDesc))
                {
                    operationDesc = operation;
                    var attribute = lockDescType?.GetField(operation)?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                        .OfType<DescriptionAttribute>().FirstOrDefault();
                    if (attribute != null)
                        operationDesc = attribute.Description;
                }
                throw new BusinessException(C.R(string.Format("{0}{3}{2}正在{1},请重试", cacheOrderId, C.R(operationDesc),
                    cacheLineId.HasValue ? "该货品" : string.Empty, !string.IsNullOrEmpty(cacheOrderId) ? ":" : string.Empty)));
            }
        }

        public void Dispose()
        {
            if (!autoDecrement)
                return;
            foreach (var key in incrementedKeys)
                cache.Decrement(key, null);
            incrementedKeys.Clear();
        }

        private string GetKey()
        {
            // e.g. operation "Ship", order "O1", line 3, warehouse "W1": "Ship|O1-3,W1"
            UniqueKey = string.Format("{0}|{1}-{2},{3}", operation, cacheOrderId, cacheLineId, whId);
            return UniqueKey;
        }

        private static TimeSpan GetTimeout(QuantumLockManagerProxy.LockCondition condition)
        {
            switch (condition)
            {
                case QuantumLockManagerProxy.LockCondition.RetryOneTimes:
                    return TimeSpan.FromMilliseconds(3000);
                case QuantumLockManagerProxy.LockCondition.RetyThreeTimes:
                    return TimeSpan.FromMilliseconds(6000);
                default:
                    return TimeSpan.Zero;
            }
        }
    }
}
