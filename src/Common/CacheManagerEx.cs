/*
 * Wraps the shared ICache for one warehouse: every key gets the prefix "{WhGid}." so warehouses
 * never share entries. The client is created lazily on first use, and the warehouse id is read
 * again on each key build. Cached lists are stored inside DataHasVersion with their save time. On
 * read, that time is checked against a separate marker timestamp, and the entry counts as absent
 * when IsExpired reports it stale. The same pattern covers user licences, equipment and system
 * code details, and the generic Get, Set and Remove work on dash-joined section keys.
 */
using Autofac.Util;
using Quantum.Framework;
using Quantum.Framework.Redis;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.@enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public class CacheManagerEx
    {
        private IWmsWorkContext unity;
        private ICache _client;
        private ICache client
        {
            get
            {
                // The cache client is fetched only on first use and then reused for the life of
                // this instance.
                return _client ?? (_client = CacheManager.GetCache());
            }
        }
        /// <summary>
        /// The warehouse id is not stored but looked up on each key build, so keys follow what
        /// GetWhGid returns at the time of the call.
        /// </summary>
        private string WhGid { get { return CommonMethod.GetWhGid(unity); } }

        public CacheManagerEx(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The cache manager over the work context of the current request.
        /// </summary>
        public static CacheManagerEx GetCurrentCacheManager()
        {
            return new CacheManagerEx(global::SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer());
        }

        #region 用户授权

        public void SetUserLisense()
        {
            // Writing this marker is what can make cached licence entries stale. It is stored
            // without an expiry.
            client.Set(GetKey("UserLisenseTimeSpan"), (DateTime?)DateTime.Now);
        }
        public DateTime? GetUserLisenseTimeSpan()
        {
            return client.Get<DateTime?>(GetKey("UserLisenseTimeSpan"));
        }

        public List<string> GetUserLisenseAllUserByType(string type)
        {
            // Each user type has its own list key, for example
            // "{WhGid}.UserLisenseUserAllUserId_{type}".
            var data = client.Get<DataHasVersion<List<string>>>(GetKey("UserLisenseUserAllUserId_" + type));
            if (data == null)
            {
                return null;
            }
            if (IsUserLisenseExpired(data.Version))
            {
                return null;
            }
            return data.Data;
        }

        public void SetUserLisenseAllUserByType(List<string> userIds, string type)
        {
            var versionData = new DataHasVersion<List<string>>
            {
                Data = userIds,

            };
            // The list is stamped with the current time before saving, and that stamp is later
            // compared with the licence marker.
            SetTimeSpan(versionData);
            client.Set(GetKey("UserLisenseUserAllUserId_" + type), versionData);
        }

        public WhUserLisence GetUserLisenseInfo(string userId)
        {
            var data = client.Get<WhUserLisence>(GetKey("UserLisenseUser_" + userId));
            if (data == null)
            {
                return null;
            }

            // This check reads the object's own VERSION, which SetUserLisenseInfo does not set, so
            // the caller must fill it. If a marker exists and VERSION is null, the entry reads as
            // expired.
            if (IsUserLisenseExpired(data.VERSION))
            {
                return null;
            }

            return data;
        }

        public void SetUserLisenseInfo(WhUserLisence data)
        {
            client.Set(GetKey("UserLisenseUser_" + data.UserId), data);
        }

        /// <summary>
        /// 设置版本时间
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        private void SetTimeSpan<T>(T t) where T : IHasTimeSpan
        {
            // DateTime.Now is local time, and the markers use local time too, so both sides of the
            // comparison are in the same clock.
            t.Version = DateTime.Now;
        }
        /// <summary>
        /// 判断有没有过期
        /// </summary>
        /// <param name="versionSpan"></param>
        public bool IsUserLisenseExpired(DateTime? versionSpan)
        {
            var timeSpan = GetUserLisenseTimeSpan();
            // With no marker stored, nothing counts as expired. With a marker but no version on
            // the entry, the entry counts as stale.
            if (!timeSpan.HasValue)
            {
                return false;
            }
            if (!versionSpan.HasValue)
            {
                return true;
            }
            return versionSpan.Value.IsExpired(timeSpan.Value);
        }
        #endregion

        #region  配置缓存
        private static readonly string EquipmentManagementKey = "EquipmentManagement";
        private static readonly string VersionKey = "TimeSpan";
        private static readonly string SysCodeDetailKey = "SysCodeDetail";
        public List<equipment_management> GetEquipmentManagements()
        {
            var envinfo = client.Get<DataHasVersion<List<equipment_management>>>(GetKey(EquipmentManagementKey));
            if (envinfo == null)
            {
                return null;
            }

            if (IsEquipmentManagementExpired(envinfo.Version))
            {
                return null;
            }
            return envinfo.Data;
        }

        public void SetEquipmentManagements(List<equipment_management> equipments)
        {

            var envinfo = new DataHasVersion<List<equipment_management>>
            {
                Data = equipments,
            };
            SetTimeSpan(envinfo);
            client.Set(GetKey(EquipmentManagementKey), envinfo);
        }

        /// <summary>
        /// 设置录入标记
        /// </summary>
        public void SetEquipmentManagement()
        {
            // This marker is stored under "{WhGid}.EquipmentManagementTimeSpan". Writing it can
            // mark any saved equipment list as stale.
            client.Set(GetKey(EquipmentManagementKey + VersionKey), (DateTime?)DateTime.Now);
        }

        /// <summary>
        /// 获取录入标记时间
        /// </summary>
        /// <returns></returns>
        public DateTime? GetEquipmentManagementTimeSpan()
        {
            return client.Get<DateTime?>(GetKey(EquipmentManagementKey + VersionKey));
        }


        public List<sys_code_detail> GetSysCodeDetails(string type)
        {

            // Each code type has its own entry, for example "{WhGid}.SysCodeDetail-{type}", but
            // all types share one marker.
            var envinfo = client.Get<DataHasVersion<List<sys_code_detail>>>(GetKey(SysCodeDetailKey + "-" + type));
            if (envinfo == null)
            {
                return null;
            }
            if (IsSysCodeDetailExpired(envinfo.Version))
            {
                return null;
            }
            return envinfo.Data;
        }
        public void SetSysCodeDetails(string type, List<sys_code_detail> codeDetails)
        {

            var envinfo = new DataHasVersion<List<sys_code_detail>>
            {
                Data = codeDetails,
            };
            SetTimeSpan(envinfo);
            client.Set(GetKey(SysCodeDetailKey + "-" + type), envinfo);
        }

        /// <summary>
        /// 设置录入标记
        /// </summary>
        public void SetSysCodeDetailTimeSpan()
        {
            // One marker covers every code type, so writing it can make the lists of all types
            // stale at once.
            client.Set(GetKey(SysCodeDetailKey + VersionKey), (DateTime?)DateTime.Now);
        }

        /// <summary>
        /// 获取录入标记时间
        /// </summary>
        /// <returns></returns>
        public DateTime? GetSysCodeDetailTimeSpan()
        {
            return client.Get<DateTime?>(GetKey(SysCodeDetailKey + VersionKey));
        }

        /// <summary>
        /// 判断有没有过期
        /// </summary>
        /// <param name="versionSpan"></param>
        public bool IsEquipmentManagementExpired(DateTime? versionSpan)
        {
            return IsExpired(versionSpan, GetEquipmentManagementTimeSpan());
        }
        /// <summary>
        /// 判断有没有过期
        /// </summary>
        /// <param name="versionSpan"></param>
        public bool IsSysCodeDetailExpired(DateTime? versionSpan)
        {
            return IsExpired(versionSpan, GetSysCodeDetailTimeSpan());
        }

        /// <summary>
        /// 判断是否表已经过期
        /// </summary>
        /// <param name="versionSpan"></param>
        /// <returns></returns>
        private bool IsExpired(DateTime? versionSpan, DateTime? timespan)
        {
            // This shared rule says: no marker means the entry is still valid, a marker with no
            // entry version means stale, and otherwise the DateTime IsExpired extension decides.
            if (!timespan.HasValue)
            {
                return false;
            }
            if (!versionSpan.HasValue)
            {
                return true;
            }
            return versionSpan.Value.IsExpired(timespan.Value);
        }
        #endregion

        private string GetKey(string key)
        {
            // For example, warehouse "W1" and key "A-B" give "W1.A-B".
            return $"{WhGid}.{key}";
        }

        #region 缓存方法
        public T Get<T>(params string[] sectionKeys)
        {
            // Section keys are joined with dashes. For example, ["A","B"] becomes "A-B" before the
            // prefix is added.
            return Get<T>(string.Join("-", sectionKeys));
        }

        public T Get<T>(string key)
        {
            key = GetKey(key);
            return client.Get<T>(key, true);
        }

        public void Set<T>(string[] sectionKeys, T value, TimeSpan? expiry)
        {
            Set(string.Join("-", sectionKeys), value, expiry);
        }

        public void Set<T>(string key, T value, TimeSpan? expiry)
        {
            DateTime? expirydate = null;

            if (expiry != null)
            {
                // A relative expiry becomes an absolute local time. For example, 30 minutes from
                // 10:00 gives 10:30. Null means no expiry.
                expirydate = DateTime.Now.Add(expiry.Value);
            }
            Set<T>(key, value, expirydate);
        }

        public void Set<T>(string[] sectionKeys, T value, int? expirySecond)
        {
            Set(string.Join("-", sectionKeys), value, expirySecond);
        }

        public void Set<T>(string key, T value, int? expirySecond)
        {
            DateTime? expirydate = null;
            if (expirySecond != null)
            {
                // This works like the TimeSpan overload, but counts in seconds.
                expirydate = DateTime.Now.AddSeconds(expirySecond.Value);
            }
            Set(key, value, expirydate);
        }
        private void Set<T>(string key, T value, DateTime? expireDate)
        {
            // A null value is skipped silently and any existing entry is kept, so Set cannot be
            // used to clear a key; Remove does that.
            if (value == null)
            {
                return;
            }
            key = GetKey(key);
            if (expireDate != null)
            {
                // A false result from the client is turned into a BusinessException naming the
                // prefixed key, so the caller sees the failure.
                if (!client.Set(key, value, expireDate.Value))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"缓存[{key}]设置失败,请检查缓存服务器");
                }
            }
            else
            {
                if (!client.Set(key, value))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"缓存[{key}]设置失败,请检查缓存服务器");
                }
            }
        }

        public void Remove(string[] sectionKeys)
        {
            Remove(string.Join("-", sectionKeys));
        }
        public void Remove(string key)
        {
            // As with Get and Set, the key here gets the warehouse prefix.
            key = GetKey(key);
            client.Remove(key);
        }

        /// <summary>
        /// 检测某个对象是否过期   传入允许过期小的传入，目前缓存仓库，缓存租户功能
        /// </summary>
        /// <param name="sectionKeys">传入规划配置主键 缓存仓库则仓库ID, 租户则租户id</param>
        public bool IsExpired(string[] sectionKeys, DateTime versionDatetime)
        {
            var key = string.Join("-", sectionKeys);
            // Example: when no marker is stored for the joined key, GetTimeSpan returns null and
            // the object counts as not expired.
            return IsExpired(versionDatetime, GetTimeSpan(key));
        }

        /// <summary>
        /// 获取缓存时间
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public DateTime? GetTimeSpan(string key)
        {
            key = GetKey(key);
            // The marker key is built from the given key with VersionKey appended, and GetKey is
            // applied as shown.
            return client.Get<DateTime?>(GetKey(key + VersionKey));
        }
        #endregion
    }
}
