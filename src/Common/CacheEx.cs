/*
 * Adds two helpers to ICache: one builds a per-warehouse key from a table name, and one reads a
 * list that was stored as a JSON string.
 */
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ObjectMapping;
using SCM.RoleManage.DTO;
using System.Collections.Generic;


namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 缓存扩展类
    /// </summary>
    public static class CacheEx
    {
        /// <summary>
        /// 构建缓存名称
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="tableName"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public static string BuildName(this ICache cache, string tableName, WHConfigQueryDTO wh)
        {
            // A null warehouse gives an unprefixed key. For example, WH_GID "W1" and table
            // "Location" give "W1location". A null table name throws.
            return (wh != null ? wh.WH_GID : string.Empty) + tableName.ToLower();
        }

        /// <summary>
        /// 从缓存中获取list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cache"></param>
        /// <param name="cacheName"></param>
        /// <returns></returns>
        public static List<T> GetList<T>(this ICache cache, string cacheName)
        {
            // The result is null, not empty, when the key is missing or holds an empty string, so
            // callers must check for null.
            List<T> lstModel = null;
            if (cache.ContainsKey(cacheName) && !string.IsNullOrEmpty(cache.Get<string>(cacheName)))
            {

                lstModel = JsonConvert.DeserializeObject<List<T>>(cache.Get<string>(cacheName));
            }
            return lstModel;
        }
    }
}
