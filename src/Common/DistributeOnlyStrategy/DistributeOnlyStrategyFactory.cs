/*
 * Creates a splitting strategy by building a type name from this class's namespace plus a fixed
 * suffix, looking the type up case-insensitively in the same assembly, and calling its
 * parameterless constructor.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy
{
    public class DistributeOnlyStrategyFactory
    {
        /// <summary>
        /// 创建策略实例
        /// </summary>
        /// <returns></returns>
        public static DistributeOnlyStrategyAbstract CreateInstance()
        {
            string type = "Default";
            var curType = typeof(DistributeOnlyStrategyFactory);
            // With the suffix "Default" this gives
            // "SCM.WMS7.Service.Common.DistributeOnlyStrategy.DistributeOnlyStrategyDefault".
            var assemblyType = string.Format("{0}.DistributeOnlyStrategy{1}", curType.Namespace, type);
            //创建基类对象
            var assemblyObject = curType.Assembly.GetType(assemblyType, false, true);
            // An unresolved type name ends the call with a BusinessException instead of a null
            // strategy.
            if (assemblyObject == null)
            {
                throw new BusinessException(C.R("DistributeOnlyStrategy_000002"));
            }
            return Activator.CreateInstance(assemblyObject) as DistributeOnlyStrategyAbstract;
        }
    }
}
