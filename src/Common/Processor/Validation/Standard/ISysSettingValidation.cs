/*
 * An IValidation whose Init takes an owner id and a params array of setting ids, and that array
 * may be empty.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard
{
    public interface ISysSettingValidation : IValidation
    {
        /// <summary>
        /// 初始化方法
        /// </summary>
        void Init(string ownerId, params string[] settingIds);
    }
}
