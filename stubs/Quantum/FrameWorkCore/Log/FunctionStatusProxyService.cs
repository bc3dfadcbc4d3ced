// Stand-in for the maker's framework (Quantum.FrameWorkCore.Log), which can't be had: the framework's
// operation lock (FunctionStatusProxyService.QuantumLockManagerProxy): one lock per operation, order, line,
// SKU and warehouse; GetQuantumLockManager makes it, SetWhId sets the warehouse, Lock takes it through
// QuantumLockManager (in memory, excludes concurrent holders of a key) and Dispose releases it. When the key
// is held elsewhere past the wait of the LockCondition, a BusinessException (code LOCKED, message: the
// operation and the lock key) tells the caller to retry.
namespace Quantum.FrameWorkCore.Log
{
    using global::System;
    using global::Quantum.FrameWorkCore.DistributedLock;
    using global::Quantum.FrameWorkCore.ExceptionEx;

    public class FunctionStatusProxyService
    {
        protected FunctionStatusProxyService()
        {
        }

        public class QuantumLockManagerProxy : IDisposable
        {
            /// <summary>How long to wait for a key held elsewhere.</summary>
            public enum LockCondition
            {
                NoWait = 0,
                RetyThreeTimes = 1,
                RetryOneTimes = 2,
                RetryOneHundredMillisecond = 3,
                RetryPerSecond = 4,
            }

            private readonly QuantumLockManager manager = new QuantumLockManager();
            private readonly string operation;
            private readonly string orderId;
            private readonly decimal? lineId;
            private readonly LockCondition condition;
            private readonly string skuId;
            private string whId;
            private int? expireTime;
            private bool isRelatedCondition;

            private QuantumLockManagerProxy(string operation, string orderId, decimal? lineId, LockCondition condition, string skuId)
            {
                this.operation = operation;
                this.orderId = orderId;
                this.lineId = lineId;
                this.condition = condition;
                this.skuId = skuId;
                whId = global::Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<global::Quantum.Framework.IWmsWorkContext>()?.GetWhGid()
                       ?? global::Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.WHID;
            }

            /// <summary>The key of the lock: operation, order, line, SKU and warehouse.</summary>
            public string UniqueKey => string.Format("{0}|{1}-{2}{3},{4}", operation, orderId, lineId, skuId, whId);

            /// <summary>
            /// A lock (not taken yet) of the operation on the order, line and SKU, in the warehouse of the current
            /// work context; <see cref="Lock"/> takes it, Dispose releases it.
            /// </summary>
            public static QuantumLockManagerProxy GetQuantumLockManager(string operation, string orderId = null, decimal? lineId = null,
                LockCondition lockCondition = LockCondition.RetyThreeTimes, string sku_id = null, LockCondition? condition = null)
            {
                if (string.IsNullOrEmpty(operation))
                    throw new ArgumentException("No operation.", nameof(operation));
                // condition, when given, stands for lockCondition.
                return new QuantumLockManagerProxy(operation, orderId, lineId, condition ?? lockCondition, sku_id);
            }

            /// <summary>Milliseconds the lock lives once taken (expires on its own after that); null: held until released, renewed meanwhile.</summary>
            public void SetExpireTime(int? expireTime)
            {
                this.expireTime = expireTime;
            }

            /// <summary>Whether the lock is held for a related condition: only the busy message names it so; the key is the same.</summary>
            public void SetRelatedCondition(bool isRelatedCondition = true)
            {
                this.isRelatedCondition = isRelatedCondition;
            }

            /// <summary>The warehouse (WH_GID) part of the key; set before <see cref="Lock"/>.</summary>
            public void SetWhId(string whId)
            {
                this.whId = whId;
            }

            /// <summary>
            /// Takes the lock, waiting as the LockCondition says for another holder to release it; throws
            /// BusinessException (code LOCKED) when it stays held.
            /// </summary>
            public void Lock()
            {
                var key = UniqueKey;
                var wait = TimeSpan.FromMilliseconds(Timeout(condition));
                var taken = expireTime.HasValue
                    ? manager.TryGetLockWithExpiration(key, TimeSpan.FromMilliseconds(expireTime.Value), wait)
                    : manager.TryGetLockWithRenewal(key, wait);
                if (taken == null)
                {
                    if (!isRelatedCondition)
                        throw new BusinessException(global::Quantum.FrameWorkCore.WebUI.C.R(operation) + ":" + key, "LOCKED");
                    // The busy message of a related-condition lock, as FunctionStatusProxyService.QuantumLockManagerProxy words it.
                    throw new BusinessException(string.Format(global::Quantum.FrameWorkCore.WebUI.C.R("FunctionStatusProxyService_000019"),
                        orderId, global::Quantum.FrameWorkCore.WebUI.C.R(operation),
                        lineId.HasValue ? global::Quantum.FrameWorkCore.WebUI.C.R("FunctionStatusProxyService_000020") : string.Empty,
                        !string.IsNullOrEmpty(orderId) ? ":" : string.Empty, skuId ?? string.Empty), "LOCKED");
                }
            }

            private static int Timeout(LockCondition condition)
            {
                switch (condition)
                {
                    case LockCondition.NoWait:
                        return 0;
                    case LockCondition.RetryOneTimes:
                        return 3000;
                    case LockCondition.RetyThreeTimes:
                        return 6000;
                    case LockCondition.RetryOneHundredMillisecond:
                        return 150;
                    case LockCondition.RetryPerSecond:
                        return 1000;
                    default:
                        return 0;
                }
            }

            public void Dispose()
            {
                manager.Dispose();
            }
        }
    }
}
