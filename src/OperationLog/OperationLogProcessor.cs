/*
 * Routes the two kinds of operation log to their processors. Standard entries go to
 * DefaultOperationProcessor and custom-field entries go to UdfOperationProcessor. Both processors
 * are resolved once in the constructor.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.OperationLog.OperationMode;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.OperationLog
{
    /// <summary>
    /// 备注:数据脱敏时，要查询明文的缓存，这里没有明文，会导致名称缺失，需要查询可以到FromCache查询明文缓存
    /// </summary>
    public class OperationLogProcessor : IOperationLogProcessor
    {
        protected IWmsWorkContext unity;
        /// <summary>
        /// 默认记录操作日志
        /// </summary>
        private DefaultOperationProcessor defaultOperationProcessor;
        /// <summary>
        /// 记录自定义字段操作日志
        /// </summary>
        private UdfOperationProcessor udfOperationProcessor;
        public OperationLogProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            // This instance is kept for the whole lifetime of this object.
            // DefaultOperationProcessor stores each incoming OperationInfo in a field, so every
            // Log call on this object overwrites the previous call's operation.
            defaultOperationProcessor = unity.Resolve<DefaultOperationProcessor>();
            udfOperationProcessor = unity.Resolve<UdfOperationProcessor>();
        }

        public void Log(OperationInfo operation)
        {
            defaultOperationProcessor.Log(operation);
        }

        public void UdfLog(UdfOperationInfo operation)
        {
            udfOperationProcessor.Log(operation);
        }
    }

}
