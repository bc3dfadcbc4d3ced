using System;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 功能执行阶段明细
    /// </summary>
    public interface IBusinessFunctionStepDataCollect
    {
        /// <summary>
        /// 阶段名称
        /// </summary>
        string StepName { get; }

        /// <summary>
        /// 执行开始时间
        /// </summary>
        DateTime Start { get; }

        /// <summary>
        /// 执行完成时间
        /// </summary>
        DateTime? End { get; }

        /// <summary>
        /// 是否跳过本阶段
        /// </summary>
        bool IsSkipStep { get; }

        /// <summary>
        /// 阶段中是否存在部分错误
        /// </summary>
        bool HasPartError { get; }

        /// <summary>
        /// 阶段执行的输入
        /// </summary>
        object Input { get; }

        /// <summary>
        /// 阶段执行的匹配完成的输出
        /// </summary>
        object Output { get; }

        /// <summary>
        /// 跳过的原因
        /// </summary>
        string SkipReason { get; }

        /// <summary>
        /// Takes the reason text. SkipReason and IsSkipStep describe the skipped state.
        /// </summary>
        void Skip(string reason);

        void Collect(object input, object output);

        void Error(Exception ex);

        /// <summary>
        /// Unlike Error, it also records the failing input. GetPartErrors returns the results as
        /// object.
        /// </summary>
        void PartError(object input, Exception ex);

        void Restart();

        object GetPartErrors();
    }
}
