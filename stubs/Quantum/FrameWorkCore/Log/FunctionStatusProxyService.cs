// Stand-in for the maker's framework (Quantum.FrameWorkCore.Log), which can't be had: the framework's
// operation lock (FunctionStatusProxyService.QuantumLockManagerProxy): one lock per operation, order, line,
// SKU and warehouse, taken through QuantumLockManager (in memory, excludes concurrent holders of a key),
// released on Dispose. When the key is held elsewhere past the wait of the LockCondition, a
// BusinessException (code LOCKED, message: the operation and the lock key) tells the caller to retry.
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

            private QuantumLockManagerProxy(string key)
            {
                UniqueKey = key;
            }

            /// <summary>The key of the lock held.</summary>
            public string UniqueKey { get; }

            /// <summary>
            /// Takes the lock of the operation on the order (line, SKU and the warehouse of the current user);
            /// throws BusinessException when another holder keeps it past the wait of <paramref name="lockCondition"/>.
            /// </summary>
            public static QuantumLockManagerProxy GetQuantumLockManager(string operation, string orderId = null, decimal? lineId = null,
                LockCondition lockCondition = LockCondition.RetyThreeTimes, string sku_id = null)
            {
                if (string.IsNullOrEmpty(operation))
                    throw new ArgumentException("No operation.", nameof(operation));
                var whId = global::Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<global::Quantum.Framework.IWmsWorkContext>()?.GetWhGid()
                           ?? global::Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.WHID;
                var key = string.Format("{0}|{1}-{2}{3},{4}", operation, orderId, lineId, sku_id, whId);
                var proxy = new QuantumLockManagerProxy(key);
                if (proxy.manager.TryGetLockWithRenewal(key, TimeSpan.FromMilliseconds(Timeout(lockCondition))) == null)
                {
                    proxy.Dispose();
                    throw new BusinessException(global::Quantum.FrameWorkCore.WebUI.C.R(operation) + ":" + key, "LOCKED");
                }
                return proxy;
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
