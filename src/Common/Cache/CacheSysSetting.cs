/*
 * Caches system-wide settings and per-owner overrides for one registered owner at a time, loading
 * rows from the repository on demand. Register resets the caches when the owner changes and
 * bulk-loads the requested ids. Get and GetSetting serve from those caches and load misses through
 * GetSettings, which reads the owner's rows first and falls back to system rows for ids the owner
 * lacks. A role-restricted setting comes back as a copy carrying its default value when the login
 * user shares none of its roles. A separate cache serves plain system rows with no owner. Static
 * helpers build a fresh instance per call and turn the string value into a switch, a decimal or a
 * JSON object.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWork.Components;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork.IService.Setting;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.Cache
{
    public partial class CacheSysSetting
    {
        /// <summary>
        /// Work context handed to the static helpers by the instance IsSettingSwitchOn, so those
        /// reads go through a new instance rather than this one's caches.
        /// </summary>
        private readonly IWmsWorkContext _unity;
        /// <summary>
        /// Repository used for every load: owner_work_setting rows in GetSettings and sys_setting
        /// rows in GetSettings and AddSettings.
        /// </summary>
        protected CrudRepositoryBase _repo;

        /// <summary>
        /// Resolves the repository once from the work context, so each instance keeps its own
        /// repository for its lifetime.
        /// </summary>
        public CacheSysSetting(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
        }
        private DTO_LOGIN_USER_INFO _loginUser;
        /// <summary>
        /// Resolved from UserContext on first read and then kept. CheckUseRole reads its RoleIDs,
        /// so setting this first makes role masking use another user's roles.
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    _loginUser = UserContext.GetLoginUser();
                }
                return _loginUser;
            }
            set
            {
                _loginUser = value;
            }
        }
        private string _ownerId;
        /// <summary>
        /// Owner whose rows fill _settings and _settings2. It is set only by Register and restored
        /// by GetSettingValueNew after its temporary swap.
        /// </summary>
        public string OwnerId
        {
            get
            {
                return _ownerId;
            }
        }
        /// <summary>
        /// Owner-level view keyed by setting id. A null value records an id with no row for the
        /// owner or the system, so it is not queried again.
        /// </summary>
        private Dictionary<string, owner_work_setting> _settings;
        /// <summary>
        /// System-level view keyed by setting id. It holds copies of the owner's rows where they
        /// exist and system rows otherwise.
        /// </summary>
        private Dictionary<string, sys_setting> _settings2;
        /// <summary>
        /// Loads the given ids for ownerId, reusing cached ids only when the owner has not changed.
        /// </summary>
        public void Register(string ownerId, params string[] sysIds)
        {
            var isNewOwner = false;
            // A null owner always resets both caches, even when the previous owner was also null.
            // Each null-owner Register therefore reloads every id it is given.
            if (ownerId != _ownerId || ownerId == null)
            {
                _ownerId = ownerId;
                _settings = new Dictionary<string, owner_work_setting>();
                _settings2 = new Dictionary<string, sys_setting>();
                isNewOwner = true;
            }
            // The owner switch above still happens with no ids, leaving empty caches that later
            // Get calls fill lazily.
            if (sysIds.Length == 0) return;
            if (isNewOwner)
            {
                GetSettings(sysIds);
            }
            else
            {
                var waitSysIds = new List<string>();
                foreach (var id in sysIds)
                {
                    // Only ids missing from _settings are queried. Passing an id twice in one call
                    // reaches Dictionary.Add twice in GetSettings, which throws on the repeated
                    // key.
                    if (!_settings.ContainsKey(id)) waitSysIds.Add(id);
                }
                if (waitSysIds.Count > 0) GetSettings(waitSysIds.ToArray());
            }
        }
        /// <summary>
        /// Registers every sys_setting id returned by the paged search under a null owner, so the
        /// caches hold system rows only.
        /// </summary>
        public void Register(SearchParameters searchParameters)
        {
            Register(null, _repo.GetByPage<sys_setting>(searchParameters, "", false).Select(n => n.SYS_SETTING_ID).ToArray());
        }
        /// <summary>
        /// Returns an empty list before any Register. Otherwise each cached id goes through
        /// GetSetting, so role masking applies and ids with no row come back as null entries.
        /// </summary>
        public List<sys_setting> GetAllSettings()
        {
            return _settings2?.Select(n => GetSetting(n.Key))?.ToList() ?? new List<sys_setting>();
        }
        /// <summary>
        /// Shortcut for the registered owner. It throws when no owner is registered, as the
        /// two-argument Get does.
        /// </summary>
        public owner_work_setting Get(string sysId)
        {
            return Get(_ownerId, sysId);
        }
        /// <summary>
        /// Shortcut for the registered owner that keeps the owner check. With a null registered
        /// owner it reads system rows.
        /// </summary>
        public sys_setting GetSetting(string sysId)
        {
            return GetSetting(_ownerId, sysId);
        }
        /// <summary>
        /// Temporarily swaps the registered owner so Get's owner check passes, then restores it.
        /// A different owner reads through temporary owner-keyed caches, and the registered owner's
        /// caches are restored afterwards. With no owner it reads the separate owner-ignoring cache.
        /// </summary>
        public string GetSettingValueNew(string sysId, string ownerId = null)
        {
            var oldOwnerId = _ownerId;
            var oldSettings = _settings;
            var oldSettings2 = _settings2;
            // When ownerId equals the registered owner, the existing caches are shared, so rows
            // loaded here stay cached after the restore.
            if (ownerId != oldOwnerId)
            {
                _settings = new Dictionary<string, owner_work_setting>();
                _settings2 = new Dictionary<string, sys_setting>();
            }
            _ownerId = ownerId;
            string value = null;
            if (!string.IsNullOrEmpty(_ownerId))
            {
                // Get returns an empty owner_work_setting for an unknown id, so a missing row or a
                // null VALUE both come out as an empty string.
                value = Get(_ownerId, sysId)?.VALUE ?? String.Empty;
            }
            else
            {
                // A null or empty owner skips the owner caches entirely and reads the separate
                // owner-ignoring cache, with no role masking.
                value = GetSettingOnly(sysId);
            }
            _ownerId = oldOwnerId;
            _settings = oldSettings;
            _settings2 = oldSettings2;
            return value;
        }
        /// <summary>
        /// Reads value as a JSON object keyed by type. With value {"A":5} and type "A" it returns
        /// 5; with type "B" it returns defaultValue. Any deserialization error is logged and also
        /// yields defaultValue.
        /// </summary>
        public T ParseSettingValue<T>(string sysId, string value, string type, T defaultValue)
        {
            var dic = new Dictionary<string, T>();
            try
            {
                dic = JsonConvert.DeserializeObject<Dictionary<string, T>>(value);
                return dic.ContainsKey(type) ? dic[type] : defaultValue;
            }
            catch (Exception e)
            {
                LogEx.LogError(e);
                LogEx.LogInfo(C.R($"[{sysId}],[{dic}]反序列化出错"));
                return defaultValue;
            }
        }
        /// <summary>
        /// Requires a registered owner equal to ownerId and throws otherwise. An owner cannot be
        /// switched through this method.
        /// </summary>
        public owner_work_setting Get(string ownerId, string sysId)
        {
            if (string.IsNullOrEmpty(_ownerId))
                throw new BusinessException(C.R("Common_Cache_000001"));
            if (ownerId != _ownerId)
                throw new BusinessException(C.R("Common_Cache_000002"));
            if (_settings == null)
                _settings = new Dictionary<string, owner_work_setting>();
            if (_settings2 == null)
                _settings2 = new Dictionary<string, sys_setting>();
            // A miss loads just this id through GetSettings, which fills both caches for it.
            if (!_settings.ContainsKey(sysId)) GetSettings(sysId);
            var result = _settings[sysId];
            // The cached row is mapped into a new object before its VALUE is overwritten with
            // VALUE_DEFAULT. The shared cache entry therefore keeps the real value for users who
            // hold the role.
            if (result != null && result.IS_AUTHORIZE_ROLE == "Y" && !CheckUseRole(result.AUTHORIZE_ROLE_IDS))
            {
                var newResult = WmsAutoMapper.Mapper.Map<owner_work_setting, owner_work_setting>(result);
                newResult.VALUE = newResult.VALUE_DEFAULT;
                return newResult;
            }
            else if (result != null)
            {
                return result;
            }
            else
            {
                // An id with neither an owner row nor a system row yields an empty object, never
                // null.
                return new owner_work_setting();
            }
        }
        /// <summary>
        /// With isCheckOwner false any ownerId is accepted. Loading still uses the registered
        /// _ownerId, so the result can be the registered owner's override. An id with no row
        /// returns null.
        /// </summary>
        public sys_setting GetSetting(string ownerId, string sysId, bool isCheckOwner = true)
        {
            if (isCheckOwner && ownerId != _ownerId)
                throw new BusinessException(C.R("Common_Cache_000002"));
            if (_settings2 == null)
                _settings2 = new Dictionary<string, sys_setting>();
            if (!_settings2.ContainsKey(sysId)) GetSettings(sysId);
            var result = _settings2[sysId];
            if (result != null && result.IS_AUTHORIZE_ROLE == "Y" && !CheckUseRole(result.AUTHORIZE_ROLE_IDS))
            {
                var newResult = WmsAutoMapper.Mapper.Map<sys_setting, sys_setting>(result);
                newResult.VALUE = newResult.VALUE_DEFAULT;
                return newResult;
            }
            else
            {
                return result;
            }
        }
        /// <summary>
        /// True only when the comma-separated list shares at least one id with the login user's
        /// roles. For example, "R1,R2" with user roles {R2} gives true. A blank list gives false,
        /// so a restricted setting with no roles listed is always masked.
        /// </summary>
        private bool CheckUseRole(string roleIds)
        {
            var result = false;
            if (!string.IsNullOrWhiteSpace(roleIds))
            {
                var roleIdList = roleIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                result = LoginUser.RoleIDs.Intersect(roleIdList).Count() > 0;
            }
            return result;
        }
        /// <summary>
        /// A non-empty ownerId goes through Get and must match the registered owner. A null or
        /// empty one reads the system-level view without an owner check, which holds the registered
        /// owner's copy when one was loaded.
        /// </summary>
        public string GetSettingValue(string sysId, string ownerId = null)
        {
            if (!string.IsNullOrEmpty(ownerId))
            {
                var ownerWorkSetting = Get(ownerId, sysId);
                if (ownerWorkSetting != null)
                    return ownerWorkSetting.VALUE;
                else
                    return string.Empty;
            }
            else
            {
                var setting = GetSetting(ownerId, sysId, false);
                if (setting != null)
                    return setting.VALUE;
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// Loads the given ids for _ownerId into both caches. The ids must not already be in either
        /// cache, because every insertion uses Dictionary.Add.
        /// </summary>
        private void GetSettings(params string[] sysIds)
        {
            var list = new List<owner_work_setting>();
            List<string> noOwnerSysIds = null;
            if (!string.IsNullOrEmpty(_ownerId))
            {
                // Owner rows are fetched first. Each one is also copied into _settings2 as a
                // sys_setting, so the system-level view reflects the owner's override.
                var used = _repo.GetByQuery<owner_work_setting>(n => n.OWNER_ID == _ownerId && sysIds.Contains(n.SETTING_ID), true, false);
                list.AddRange(used);
                foreach (var n in used)
                {
                    _settings2.Add(n.SETTING_ID, new sys_setting()
                    {
                        SYS_SETTING_ID = n.SETTING_ID,
                        SYS_SETTING_DESCR_CH = n.SETTING_DESCR_CH,
                        SYS_SETTING_DESCR_EN = n.SETTING_DESCR_EN,
                        VALUE = n.VALUE,
                        VALUE_DEFAULT = n.VALUE_DEFAULT,
                        SYS_GROUP = n.SYS_GROUP,
                        IS_MODIFIABLE = n.IS_MODIFIABLE,
                        PARAM_TYPE = n.PARAM_TYPE,
                        PROFESSION = n.PROFESSION,
                        UDF_DESCR = n.SETTING_UDF_DESCR,
                        IS_OWNER = n.IS_OWNER,
                        KEY_WORDS = n.KEY_WORDS,
                        IS_AUTHORIZE_ROLE = n.IS_AUTHORIZE_ROLE,
                        AUTHORIZE_ROLE_IDS = n.AUTHORIZE_ROLE_IDS
                    });
                }
                // The count comparison finds ids the owner has no row for. For example, asking for
                // three ids and getting two rows leaves one id to look up among system rows.
                if (used.Count != sysIds.Length)
                {
                    noOwnerSysIds = sysIds.Except(used.Select(n => n.SETTING_ID)).ToList();
                }
                else
                    noOwnerSysIds = new List<string>();
            }
            else
            {
                // With no owner, every id falls through to the system rows.
                noOwnerSysIds = sysIds.ToList();
            }
            if (noOwnerSysIds.Count > 0)
            {
                var noOwners = _repo.GetByQuery<sys_setting>(n => noOwnerSysIds.Contains(n.SYS_SETTING_ID), true, false);
                foreach (var sysId in noOwnerSysIds)
                {
                    var n = noOwners.FirstOrDefault(n => n.SYS_SETTING_ID == sysId);
                    if (n != null)
                    {
                        var used = new owner_work_setting();
                        // A system row is wrapped as an owner_work_setting marked with owner
                        // "SYSTEM", so Get returns the same shape whether or not the owner
                        // overrides it.
                        used.OWNER_ID = "SYSTEM";
                        used.SETTING_ID = n.SYS_SETTING_ID;
                        used.SETTING_DESCR_CH = n.SYS_SETTING_DESCR_CH;
                        used.SETTING_DESCR_EN = n.SYS_SETTING_DESCR_EN;
                        used.VALUE_DEFAULT = n.VALUE_DEFAULT;
                        used.VALUE = n.VALUE;
                        used.IS_MODIFIABLE = n.IS_MODIFIABLE;
                        used.IS_OWNER = n.IS_OWNER;
                        used.KEY_WORDS = n.KEY_WORDS;
                        used.PARAM_TYPE = n.PARAM_TYPE;
                        used.PROFESSION = n.PROFESSION;
                        used.SETTING_UDF_DESCR = n.UDF_DESCR;
                        used.SYS_GROUP = n.SYS_GROUP;
                        used.IS_AUTHORIZE_ROLE = n.IS_AUTHORIZE_ROLE;
                        used.AUTHORIZE_ROLE_IDS = n.AUTHORIZE_ROLE_IDS;
                        list.Add(used);
                    }
                    // The id is cached even when no system row exists, storing null so later
                    // lookups skip the query.
                    _settings2.Add(sysId, n);
                }
            }
            if (_settings != null)
            {
                foreach (var sysId in sysIds)
                {
                    // Every requested id gets an entry in _settings, null when neither query found
                    // it. This includes ids matched by owner rows, which are in list from
                    // AddRange.
                    _settings.Add(sysId, list.FirstOrDefault(n => n.SETTING_ID == sysId));
                }
            }
        }
        /// <summary>
        /// Cache for the no-owner path of GetSettingValueNew. It holds raw sys_setting rows by id,
        /// null when none exists. No Register or owner switch clears it.
        /// </summary>
        private Dictionary<string, sys_setting> _ignoreOwnerSettings;
        private string GetSettingOnly(string sysId)
        {
            if (_ignoreOwnerSettings == null)
                _ignoreOwnerSettings = new Dictionary<string, sys_setting>();
            if (!_ignoreOwnerSettings.ContainsKey(sysId)) AddSettings(sysId);
            var result = _ignoreOwnerSettings[sysId];
            if (result != null)
            {
                return result.VALUE;
            }
            return string.Empty;
        }
        private void AddSettings(params string[] sysIds)
        {
            // One query for all ids. Ids already cached are skipped, and ids with no row are
            // stored as null.
            var list = _repo.GetByQuery<sys_setting>(n => sysIds.Contains(n.SYS_SETTING_ID), true, false);
            foreach (var sysId in sysIds)
            {
                if (!_ignoreOwnerSettings.ContainsKey(sysId))
                {
                    var n = list.FirstOrDefault(n => n.SYS_SETTING_ID == sysId);
                    _ignoreOwnerSettings.Add(sysId, n);
                }
            }
        }
        /// <summary>
        /// 切换类型的系统参数
        /// </summary>
        public bool IsSettingSwitchOn(string sysId, string ownerId = null)
        {
            // Goes through the static helper with isignoreOwner false, so a new instance does the
            // reading and this instance's registered owner and caches are not used. Only the exact
            // string "Y" counts as on.
            var val = GetSettingValue(_unity, sysId, ownerId, false);
            return ("Y").Equals(val);
        }
        public static bool IsSettingSwitchOn(IWmsWorkContext unity, string sysId, string ownerId = null, bool isignoreOwner = false)
        {
            var val = GetSettingValue(unity, sysId, ownerId, isignoreOwner);
            return ("Y").Equals(val);
        }
        /// <summary>
        /// 根据传入的系统参数的VALUE获取对应的数字类型
        /// </summary>
        public decimal GetSettingDeciamlValue(sys_setting setting)
        {
            if (setting == null) return 0;
            var val = setting.VALUE;
            if (string.IsNullOrWhiteSpace(val)) return 0;
            decimal decVal;
            // A failed TryParse leaves decVal at 0, so text such as "abc" returns 0 while "12.5"
            // returns 12.5. Parsing uses the current culture.
            decimal.TryParse(val, out decVal);
            return decVal;
        }
        public static decimal GetSettingDeciamlValue(owner_work_setting setting)
        {
            if (setting == null) return 0;
            var val = setting.VALUE;
            if (string.IsNullOrWhiteSpace(val)) return 0;
            decimal decVal;
            decimal.TryParse(val, out decVal);
            return decVal;
        }
        /// <summary>
        /// 根据传入的系统参数的SYSID获取对应的数字类型
        /// </summary>
        public static decimal GetSettingDeciamlValue(IWmsWorkContext unity, string sysId, string ownerId = null)
        {
            // Builds a fresh cache through GetSettingValue, so each call queries the repository
            // again.
            var val = GetSettingValue(unity, sysId, ownerId, false);
            if (string.IsNullOrWhiteSpace(val)) return 0;
            decimal decVal;
            decimal.TryParse(val, out decVal);
            return decVal;
        }
        /// <summary>
        /// The setting's value for the owner, or the system-level value when no owner is given;
        /// isignoreOwner reads the system-level row without owner or role masking.
        /// </summary>
        public static string GetSettingValue(IWmsWorkContext unity, string sysId, string ownerId = null, bool isignoreOwner = false)
        {
            // Each call creates its own instance, so nothing is cached between calls. With
            // isignoreOwner the owner argument is dropped and the plain system row is read.
            var cache = new CacheSysSetting(unity);
            if (isignoreOwner)
            {
                return cache.GetSettingValueNew(sysId);
            }
            // Registering first loads the id for ownerId, which lets the owner check inside the
            // instance GetSettingValue pass.
            cache.Register(ownerId, sysId);
            return cache.GetSettingValue(sysId, ownerId);
        }

        /// <summary>
        /// The setting's UDF description (JSON text) for the owner, or the system-level one when no
        /// owner is given.
        /// </summary>
        public static string GetSettingUdfDescr(IWmsWorkContext unity, string sysId, string ownerId = null)
        {
            var cache = new CacheSysSetting(unity);
            cache.Register(ownerId, sysId);
            // A null or empty owner reads the system-level view without the owner check. Otherwise
            // Get applies role masking, which does not change SETTING_UDF_DESCR.
            if (string.IsNullOrEmpty(ownerId))
            {
                return cache.GetSetting(ownerId, sysId, false)?.UDF_DESCR;
            }
            return cache.Get(ownerId, sysId)?.SETTING_UDF_DESCR;
        }

        /// <summary>
        /// Returns null for an empty description and also when parsing fails, in which case the
        /// error is only logged. Otherwise it returns whatever Json.NET produces for arbitrary JSON
        /// text.
        /// </summary>
        public static object GetSettingUdfDescrDto(IWmsWorkContext unity, string sysId, string ownerId = null)
        {
            string udfDescrStr = GetSettingUdfDescr(unity, sysId, ownerId);
            if (string.IsNullOrEmpty(udfDescrStr))
            {
                return null;
            }
            else
            {
                object result = null;
                try
                {
                    result = JsonConvert.DeserializeObject<object>(udfDescrStr);
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(C.R("GetSettingUdfDescrDto中SysId[" + sysId + "]UdfDescr[" + udfDescrStr + "]反序列化异常[" + JsonConvert.SerializeObject(ex) + "]"));
                }
                return result;
            }
        }

        /// <summary>
        /// Reads through this instance, so a non-empty ownerId must equal the registered owner. An
        /// empty value or a deserialization failure both give a new T, the latter also logged.
        /// </summary>
        public T GetSettingValueDto<T>(string sysId, string ownerId = null) where T : class, new()
        {
            var val = this.GetSettingValue(sysId, ownerId);
            if (string.IsNullOrEmpty(val))
            {
                return new T();
            }
            T result = null;
            try
            {
                result = JsonConvert.DeserializeObject<T>(val);
            }
            catch (Exception e)
            {
                result = new T();
                LogEx.LogInfo(C.R("GetSettingValueDto中SysId[" + sysId + "]Value[" + val + "]反序列化[" + typeof(T).Name + "]异常[" + JsonConvert.SerializeObject(e) + "]"));
            }
            return result;
        }

        /// <summary>
        /// Same parsing as the instance version, but it reads through a fresh instance and returns
        /// the result typed as object.
        /// </summary>
        public static object GetSettingValueDto<T>(IWmsWorkContext unity, string sysId, string ownerId = null) where T : class, new()
        {
            var val = GetSettingValue(unity, sysId, ownerId, false);
            if (string.IsNullOrEmpty(val))
            {
                return new T();
            }
            T result = null;
            try
            {
                result = JsonConvert.DeserializeObject<T>(val);
            }
            catch (Exception e)
            {
                result = new T();
                LogEx.LogInfo(C.R("GetSettingValueDto中SysId[" + sysId + "]Value[" + val + "]反序列化[" + typeof(T).Name + "]异常[" + JsonConvert.SerializeObject(e) + "]"));
            }
            return result;
        }

        /// <summary>
        /// 订单队列处理切换的系统参数
        /// </summary>
        public static bool IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction functionName, IWmsWorkContext unity)
        {
            var result = false;
            // The switch set is read at system level with no owner, as a JSON object holding one
            // entry per function.
            string val = GetSettingValue(unity, "SYS-10200", null, false);
            if (string.IsNullOrEmpty(val))
            {
                return result;
            }
            dynamic valObj = null;
            try
            {
                valObj = JsonConvert.DeserializeObject<object>(val);
            }
            catch (Exception e)
            {
                LogEx.LogInfo(C.R("[SYS-10200],[" + val + "]反序列化异常[" + JsonConvert.SerializeObject(e) + "]"));
                return result;
            }
            if (valObj != null)
            {
                // Each case converts the matching property with Convert.ToBoolean. For example,
                // {"Allocate":true,"Pick":false} gives true for Allocate and false for Pick.
                // Function values not listed here keep the initial false.
                switch (functionName)
                {
                    case OrderQueueProcessingFunction.Allocate:
                        result = Convert.ToBoolean(valObj.Allocate);
                        break;
                    case OrderQueueProcessingFunction.Pick:
                        result = Convert.ToBoolean(valObj.Pick);
                        break;
                    case OrderQueueProcessingFunction.Review:
                        result = Convert.ToBoolean(valObj.Review);
                        break;
                    case OrderQueueProcessingFunction.Shipping:
                        result = Convert.ToBoolean(valObj.Shipping);
                        break;
                    case OrderQueueProcessingFunction.StockupConfirm:
                        result = Convert.ToBoolean(valObj.StockupConfirm);
                        break;
                    case OrderQueueProcessingFunction.Palletized:
                        result = Convert.ToBoolean(valObj.Palletized);
                        break;
                    case OrderQueueProcessingFunction.Receiving:
                        result = Convert.ToBoolean(valObj.Receiving);
                        break;
                    case OrderQueueProcessingFunction.Putaway:
                        result = Convert.ToBoolean(valObj.Putaway);
                        break;
                    case OrderQueueProcessingFunction.InvMove:
                        result = Convert.ToBoolean(valObj.InvMove);
                        break;
                    case OrderQueueProcessingFunction.InventoryHistory:
                        result = Convert.ToBoolean(valObj.InventoryHistory);
                        break;
                    case OrderQueueProcessingFunction.InvOtransfer:
                        result = Convert.ToBoolean(valObj.InvOtransfer);
                        break;
                    case OrderQueueProcessingFunction.InvTransfer:
                        result = Convert.ToBoolean(valObj.InvTransfer);
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// 补货设置 补货方式
        /// </summary>
        public static readonly string REPLENISHMENT_MANUAL_SETTING = "SYS-10135";
        /// <summary>
        /// 是否允许分配时替换商品 "Y"-允许
        /// </summary>
        public static readonly string ALLOCATE_SKU_REPLACE_SWITCH = "SYS-10179";
        /// <summary>
        /// 收货是否启用收货明细维度.Y-启用;N-不启用
        /// </summary>
        public static readonly string RECEIPT_SUMMARY_DETAIL_DIMENSION_SWITCH = "SYS-10015";

        /// <summary>
        /// 出库是否启用出库明细维度.Y-启用;N-不启用
        /// </summary>
        public static readonly string ORDER_SUMMARY_DETAIL_DIMENSION_SWITCH = "SYS-10016";

        /// <summary>
        /// 上架完成自动生成QC
        /// </summary>
        public static readonly string RECEIPT_AUTO_CREATE_QC_AFTER_PUTAWAY = "SYS-10187";
        /// <summary>
        /// QC批次确认后是否分裂收货明细
        /// </summary>
        public static readonly string IS_SPLIT_RDH_AFTER_QC_CONFIRM = "SYS-10199";

        /// <summary>
        /// QC 绑定上下架时更新质检资料
        /// </summary>
        public static readonly string PUT_CONFIRM_UPDATE_QC_DETAIL = "SYS-10203";

        /// <summary>
        /// 灰度模式开关
        /// </summary>
        public static readonly string GRAY_BOX_MODE_SWITCH = "SYS-10189";
    }
}
