/*
 * Decides how a master-data sync treats stored and incoming rows. It uses the value for one type
 * parsed from system setting SYS-10108. Init stores the type and its default and clears the cached
 * value; the Setting property then reads and caches the value on first use. Init must therefore
 * come before GetRemoveDatas and IsCanSync.
 */
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.MasterData
{
    /// <summary>
    /// 主数据同步处理器
    /// </summary>
    public class MasterDataSyncProcessor<T> where T : SCM.WMS7.Model.MasterDataFrom.IMasterDataFrom
    {
        private CacheSysSetting sysSetting;
        public MasterDataSyncProcessor(CacheSysSetting sysSetting)
        {
            this.sysSetting = sysSetting;
        }

        private string Setting
        {
            get
            {
                // An empty or null parsed value is not cached, so every access reads the setting
                // again.
                if (string.IsNullOrEmpty(setting))
                {
                    setting = GetSetting(type, defaultValue);
                }

                return setting;
            }
        }

        private string type;
        private string defaultValue;
        private string setting;

        /// <summary>
        /// Calling Init again with another type drops the cached value, so the next access parses
        /// the setting for the new type.
        /// </summary>
        public void Init(string type, string defaultValue = null)
        {
            this.type = type;
            this.defaultValue = defaultValue;

            Reset();
        }
        // 获取系统设置参数
        public string GetSetting(string type, string defaultValue = null)
        {
            //首先获取系统设置参数
            string sysSetting = this.sysSetting.GetSettingValueNew("SYS-10108");
            //解析setting参数
            return this.sysSetting.ParseSettingValue<string>("SYS-10108", sysSetting, type, defaultValue);
        }

        private void Reset()
        {
            setting = null;
        }

        /// <summary>
        /// The stored rows that a sync removes: all of them when the configured method is Cover (what comes in
        /// replaces what is stored), none with the other methods, which keep the stored rows.
        /// </summary>
        public List<T> GetRemoveDatas(IQueryable<T> datas)
        {
            // With Cover, the whole query is materialised, so every row it matches is returned for
            // removal.
            return Setting == MasterDataSyncMethod.Cover.Code() ? datas.ToList() : new List<T>();
        }

        // 是否同步
        public bool IsCanSync(bool idMatched)
        {
            // 实行方式
            return Setting != MasterDataSyncMethod.IdMatched.Code() || !idMatched;
        }
    }
}
