/*
 * Gives static helpers that read model rows through GetData, map them to DTOs and filter them in
 * memory. When a filter finds nothing, they reload with the second GetData argument set to true
 * and filter again. A shared ICache client is created once when the type first loads. Other values
 * go through per-call session instances, and the warehouse thread count is cached there per
 * warehouse id, with a fallback of 1.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Common
{
    public partial class CacheMethod
    {
        /// <summary>
        /// 缓存客户端
        /// <remarks>
        /// 请使用GetDto系列方法获取集合而非直接从CarhceClient获取并反序列化
        /// </remarks>
        /// </summary>
        public static ICache Client = CacheManager.GetCache();

        /// <summary>
        /// 获取缓存对象，如果list，对象缓存不到，则从数据库里面查
        /// </summary>
        /// <typeparam name="TDto">缓存对象类型</typeparam>
        /// <param name="exp">查询条件</param>
        /// <param name="unity">当前上下文</param>
        /// <returns></returns>
        public static TDto GetDto<TDto, TModel>(Func<TDto, bool> exp, IWmsWorkContext unity) where TModel : class
        {
            var lstDto = GetDtoList<TDto, TModel>(exp, unity);
            // This returns the first match, or the default of TDto when the lookup gave null or no
            // match.
            return lstDto != null ? lstDto.FirstOrDefault() : default(TDto);
        }

        /// <summary>
        /// 获取缓存对象，如果list，对象缓存不到，则从数据库里面查
        /// </summary>
        /// <typeparam name="TDto">缓存对象类型</typeparam>
        /// <param name="exp">查询条件</param>
        /// <param name="unity">当前上下文</param>
        /// <returns></returns>
        public static List<TDto> GetDtoList<TDto, TModel>(Func<TDto, bool> exp, IWmsWorkContext unity) where TModel : class
        {
            var lstModel = GetData<TModel>(unity);
            if (lstModel != null)
            {
                // Filtering runs on the mapped DTOs in memory, so the whole model list is mapped
                // before the filter is applied.
                var lstrt = WmsAutoMapper.Mapper.Map<List<TModel>, List<TDto>>(lstModel).Where(exp).ToList();
                if (lstrt == null || lstrt.Count == 0)
                {
                    // An empty match triggers one reload with true as the second argument. The
                    // result can still be empty, but it is not null.
                    lstModel = GetData<TModel>(unity, true);
                    lstrt = WmsAutoMapper.Mapper.Map<List<TModel>, List<TDto>>(lstModel).Where(exp).ToList();
                }
                return lstrt;
            }

            return null;
        }

        /// <summary>
        /// 异步调用
        /// </summary>
        /// <param name="obj"></param>
        private static void AsynchronousCache<TModel>(object obj) where TModel : class
        {
            if (obj != null)
            {
                // Only a list of WHConfigQueryDTO whose first element is not null passes a
                // warehouse to GetData; any other input calls it with no arguments.
                var data = obj as List<WHConfigQueryDTO>;
                if (data.Count > 0 && data.FirstOrDefault() != null)
                {
                    GetData<TModel>(null, false, data.FirstOrDefault());
                }
                else
                {
                    GetData<TModel>();
                }
            }
            else
            {
                GetData<TModel>();
            }
        }

        /// <summary>
        /// 设置缓存数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cacheName"></param>
        /// <param name="data"></param>
        private static void SetCacheData<T>(string cacheName, T data)
        {
            var cache = CacheManager.GetCache();
            // These values go to a session store through SessionEx, not to the ICache client.
            SessionEx.NewInstanceEachCall.SetSession(cacheName, data);
        }

        /// <summary>
        /// 获取缓存数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cacheName"></param>
        /// <returns></returns>
        private static T GetCacheData<T>(string cacheName)
        {
            var cache = CacheManager.GetCache();
            return SessionEx.NewInstanceEachCall.GetSession<T>(cacheName);
        }

        public static int GetWhThreadCount(string whid = "", bool IsRepeatLoad = false)
        {
            var cache = CacheManager.GetCache();
            var ware = CommonHelper.GetWarehouseFromSession();
            if (string.IsNullOrEmpty(whid))
            {
                // With no warehouse id given and none in the session, the id is empty, so the
                // session key becomes just "THREAD_COUNT".
                whid = ware != null ? ware.WH_GID : string.Empty;
            }
            var data = SessionEx.NewInstanceEachCall.GetSession<int>($"{whid}THREAD_COUNT");
            // Only a positive stored value short-circuits; IsRepeatLoad forces a fresh read from
            // the warehouse config.
            if (IsRepeatLoad == false && data > 0)
            {
                return data;
            }
            else
            {
                var whconfig = CommonMethod.GetWhconfigs().FirstOrDefault();
                if (whconfig != null)
                {
                    var threadCount = Convert.ToInt32(whconfig.THREAD_COUNT);
                    if (threadCount == 0)
                    {
                        // A configured count of 0 is raised to 1. For example, whid "W1" with
                        // THREAD_COUNT 0 stores 1 under "W1THREAD_COUNT".
                        threadCount = 1;
                    }
                    SessionEx.NewInstanceEachCall.SetSession($"{whid}THREAD_COUNT", threadCount);
                    return Convert.ToInt32(threadCount);
                }
                // When no warehouse config exists, 1 is returned and nothing is stored, so the
                // next call reads the config again.
                return 1;
            }
        }
    }
}
