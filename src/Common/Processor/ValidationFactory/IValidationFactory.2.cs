using Quantum.Framework.EFEx.PolicyCheck;

namespace SCM.WMS7.Service.Common.Processor.ValidationFactory
{
    /// <summary>
    /// 验证工厂
    /// </summary>
    public interface IValidationFactory
    {
        /// <summary>
        /// 创建验证实例
        /// </summary>
        /// <returns></returns>
        IValidation Build();
    }
}
