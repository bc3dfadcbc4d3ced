using System;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 功能步骤的数据结果
    /// </summary>
    public interface IBusinessFunctionStepDataCollect
    {
        /// <summary>
        /// 步骤名称
        /// </summary>
        string StepName { get; }

        /// <summary>
        /// 开始时间
        /// </summary>
        DateTime Start { get; }

        /// <summary>
        /// 结束时间
        /// </summary>
        DateTime? End { get; }

        /// <summary>
        /// 是否跳过
        /// </summary>
        bool IsSkipStep { get; }

        /// <summary>
        /// 是否有部分错误
        /// </summary>
        bool HasPartError { get; }

        /// <summary>
        /// 输入值
        /// </summary>
        object Input { get; }

        /// <summary>
        /// 输出值
        /// </summary>
        object Output { get; }

        /// <summary>
        /// 设置结果错误
        /// </summary>
        /// <param name="ex"></param>
        void Error(Exception ex);

        /// <summary>
        /// 跳过的原因
        /// </summary>
        string SkipReason { get; }

        /// <summary>
        /// 跳过当前步骤
        /// </summary>
        void Skip(string reason);


        /// <summary>
        /// 收集数据
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        void Collect(object input, object output);

        /// <summary>
        /// 收集部分错误数据
        /// </summary>
        /// <param name="input"></param>
        /// <param name="ex"></param>
        void PartError(object input, Exception ex);

        /// <summary>
        /// 重新使当前功能可用
        /// </summary>
        void Restart();

        /// <summary>
        /// 获取部分错误的数据
        /// </summary>
        /// <returns></returns>
        object GetPartErrors();
    }
}
