/*
 * Validation set up with an owner id and any number of setting ids.
 */
using Quantum.Framework.EFEx.PolicyCheck;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard
{
    /// <summary>
    /// 系统设置验证
    /// </summary>
    public interface ISysSettingValidation : IValidation
    {

        void Init(string ownerId, params string[] settingIds);
    }
}
