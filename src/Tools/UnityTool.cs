/*
 * Picks the work context or scope for the current warehouse. GetUnityContainerNew throws if there
 * is no current work context. It returns that context when it already carries a warehouse id, and
 * otherwise falls back to GetUnityContainer. GetUnityContainerByWareHouse builds a child scope
 * from the first available warehouse source: the given model, then the session warehouse, then the
 * login user's WHID.
 */
using SCM.WMS7.Model;
using System;
using SCM.WMS7.Service.Tools.CacheKeys;
using Quantum.FrameWorkCore.Cache;
using Quantum.Framework;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Tools
{
    public partial class UnityTool
    {
        public static IWmsWorkContext GetUnityContainerNew()
        {
            if (Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            var us = Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var whgid = Service.Common.CommonMethod.GetWhGidNew(us);

            if (string.IsNullOrEmpty(whgid))
            {
                return GetUnityContainer();
            }
            else
            {
                return us;
            }
        }

        public static IWorkContextScope GetUnityContainerByWareHouse(DTO_LOGIN_USER_INFO loginUser, WHConfigQueryDTO whModel = null)
        {
            IWorkContextScope container = null;
            var cacheManager = CacheManager.GetCache();
            // A model whose database name is null, empty or whitespace counts as absent, and the
            // session is consulted instead.
            if (whModel != null && !string.IsNullOrWhiteSpace(whModel.WH_DATABASE))
            {
                container = GetCreateChildContainer(whModel);
            }
            else
            {
                var userSession = CommonHelper.GetWarehouseFromSession();
                if (userSession != null)
                {
                    container = GetCreateChildContainer(userSession);
                }
                else
                {
                    // loginUser is dereferenced only here, so it must be non-null when neither the
                    // model nor the session supplies a warehouse.
                    container = GetCreateChildContainer(loginUser.WHID);
                }
            }

            return container;
        }
    }
}
