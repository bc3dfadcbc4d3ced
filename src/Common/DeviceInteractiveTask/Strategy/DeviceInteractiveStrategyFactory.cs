/*
 * Builds a grouping strategy for a device task by reflection. It first looks for a class matching
 * the task's module and operation. If that gives nothing and the task has a StrategyKey, it tries
 * a class matching that key. Both lookups use the requested strategy kind, which defaults to
 * PerRecord. Creation errors are logged at debug level and swallowed, so callers receive null when
 * neither lookup succeeds.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using Quantum.FrameWorkCore.Log;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using System;

    /// <summary>  设备交互任务分配策略工厂 </summary>
    public static class DeviceInteractiveStrategyFactory
    {
        /// <summary>  创建设备交互任务分配策略实例 </summary>
        /// <param name="operation"> 操作 </param>
        /// <param name="deviceInteractiveTask"> 设备交互数据策略 </param>
        /// <param name="strategy"> 策略 </param>
        /// <returns> 设备交互任务分配策略实例 </returns>
        public static DeviceInteractiveStrategyBase CreateInstance(
            string operation,
            DeviceInteractiveTaskBase deviceInteractiveTask,
            DeviceInteractiveTaskStrategy strategy)
        {
            // This overload takes a non-nullable strategy, so the PerRecord default never applies
            // on this path.
            return CreateInstance(deviceInteractiveTask.Module, operation, deviceInteractiveTask, strategy);
        }

        /// <summary>  创建设备交互任务分配策略实例 </summary>
        /// <param name="module"> 模块 </param>
        /// <param name="operation"> 操作 </param>
        /// <param name="deviceInteractiveTask"> 设备交互数据策略 </param>
        /// <param name="strategy"> 策略 </param>
        /// <returns> 设备交互任务分配策略实例 </returns>
        public static DeviceInteractiveStrategyBase CreateInstance(
            Module module,
            string operation,
            DeviceInteractiveTaskBase deviceInteractiveTask,
            DeviceInteractiveTaskStrategy? strategy)
        {
            var normalStrategy = strategy ?? DeviceInteractiveTaskStrategy.PerRecord;
            DeviceInteractiveStrategyBase result = null;
            try
            {
                // Example: module OutBound with operation "Pick" gives the key
                // "DeviceInteractiveOutBoundPick"; with no strategy given, the suffix argument is
                // "PerRecord". Enum values format as their member names.
                var key = string.Format("DeviceInteractive{0}{1}", module, operation);
                result = CommonMethod.MakeInstance<DeviceInteractiveStrategyBase>(
                    "Strategy",
                    key,
                    normalStrategy.ToString(),
                    new object[] { deviceInteractiveTask, operation });
            }
            catch (Exception e)
            {
                // Any exception leaves result null, so the StrategyKey lookup below is tried next.
                LogEx.LogDebug(e.Message);
            }

            // 默认先解析module+operation的周配置，其次按交互任务设置的key进行解析
            if (result == null && !string.IsNullOrWhiteSpace(deviceInteractiveTask.StrategyKey))
            {
                try
                {
                    // This lookup drops the module: StrategyKey "X" gives the key
                    // "DeviceInteractiveX", with the same suffix and the same constructor
                    // arguments.
                    var key = "DeviceInteractive" + deviceInteractiveTask.StrategyKey;
                    result = CommonMethod.MakeInstance<DeviceInteractiveStrategyBase>(
                        "Strategy",
                        key,
                        normalStrategy.ToString(),
                        new object[] { deviceInteractiveTask, operation });
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
            }

            // The result may be null, so callers must check it before calling SendTask.
            return result;
        }
    }
}
