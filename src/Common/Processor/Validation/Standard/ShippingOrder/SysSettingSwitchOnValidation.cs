/*
 * Requires a list of system settings to be switched on for an owner. Init keeps the setting ids
 * and registers them with the owner in the settings cache. Valid walks them in the given order and
 * throws on the first one that is off, naming its description and id; an empty list passes.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    /// <summary>
    /// 系统参数是否开启
    /// </summary>
    public class SysSettingSwitchOnValidation : ISysSettingValidation
    {
        private CacheSysSetting sysSetting;
        private string[] settingIds;

        public SysSettingSwitchOnValidation(CacheSysSetting sysSetting)
        {
            this.sysSetting = sysSetting;
        }

        public void Init(string ownerId, params string[] settingIds)
        {
            this.settingIds = settingIds;
            sysSetting.Register(ownerId, settingIds);
        }

        public void Valid(object data)
        {
            foreach (var settingId in settingIds)
            {
                // The owner is read from the cache, which holds the one registered in Init.
                if (!sysSetting.IsSettingSwitchOn(settingId, sysSetting.OwnerId))
                {
                    throw new BusinessException(string.Format(C.R("系统未启用:{0},系统设置:{1}"),
                        C.R(sysSetting.Get(settingId).SETTING_DESCR_CH), settingId));
                }
            }
        }
    }
}
