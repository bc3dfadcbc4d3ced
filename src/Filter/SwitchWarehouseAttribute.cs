/*
 * Moves the request into the warehouse named by its whgid action argument before the action runs.
 * The argument must be present and non-empty. Its configuration is read from the session cache, or
 * else from the warehouse service with the result cached, and a missing configuration aborts the
 * request. The configuration is then passed to UnityTool.GetUnityContainer, whose return value is
 * not kept here.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Extend;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Cache.SessionEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service.Filter
{
    /// <summary>
    /// 切换仓库属性
    /// </summary>
    public class SwitchWarehouseAttribute : ActionFilterAttribute
    {
        public SwitchWarehouseAttribute() : base()
        {
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            //检查仓库编码
            CheckWarehouseExist(context);
            //获取仓库编码
            string whgid = context.ActionArguments["whgid"]?.ToString();
            //获取切换后的仓库信息
            WHConfigQueryDTO whConfig = GetWHConfigByWHGID(whgid);
            //切换仓库
            SwitchWarehouse(whConfig);
        }

        /// <summary>
        /// 切换仓库
        /// </summary>
        /// <param name="wh"></param>
        private void SwitchWarehouse(WHConfigQueryDTO wh)
        {
            //获取一个带有仓库信息的工作单元
            UnityTool.GetUnityContainer(wh);
        }

        /// <summary>
        /// 检查仓库是否存在
        /// </summary>
        /// <param name="context"></param>
        private void CheckWarehouseExist(ActionExecutingContext context)
        {
            // ContainsKey is tested first because the indexer throws KeyNotFoundException for an
            // absent key. A null argument value also fails through ?.ToString().
            if (!context.ActionArguments.ContainsKey("whgid") || string.IsNullOrEmpty(context.ActionArguments["whgid"]?.ToString()))
            {
                throw new ArgumentNullException("whgid", C.R("WMSBaseApiController_000135"));
            }
        }

        /// <summary>
        /// 获取企业仓库信息
        /// </summary>
        /// <param name="whgid"></param>
        /// <returns></returns>
        protected WHConfigQueryDTO GetWHConfigByWHGID(string whgid)
        {
            // The cache is per session and keyed by id plus type name: whgid "W01" uses the key
            // "W01WHConfigQueryDTO".
            var whCache = SessionEx.NewInstanceEachCall.GetSession<WHConfigQueryDTO>(whgid + nameof(WHConfigQueryDTO));

            if (whCache == null)
            {
                whCache = GetWHConfigByWHDTO(whgid);
                if (whCache == null)
                {
                    // A not-found result is not cached, so each later request for that id queries
                    // the service again.
                    throw new BusinessException(C.R("WMSBaseApiController_000140"));
                }
                else
                {
                    SessionEx.NewInstanceEachCall.SetSession(whgid + nameof(WHConfigQueryDTO), whCache);
                }
            }
            return whCache;
        }

        /// <summary>
        /// 从数据库中获取企业仓库信息
        /// </summary>
        /// <param name="whgid"></param>
        /// <returns></returns>
        protected WHConfigQueryDTO GetWHConfigByWHDTO(string whgid)
        {
            // Always goes to the service; caching is left to GetWHConfigByWHGID.
            return WareHouseServiceProxy.GetInstance().GetWHConfigByWHGID(whgid);
        }
    }
}
