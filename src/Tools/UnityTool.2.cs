/*
 * Binds a unit of work to a warehouse database before warehouse services run. Each method first
 * needs a current work context. It then resolves ISwitchDbContextFactory and calls Switch with the
 * chosen warehouse, paired with CommonMethod.SetConvertWhModel. The GetCreateChildContainer family
 * does this on a new scope for a new task and returns that scope. The GetUnityContainer family
 * switches the factory of the current work context in place. When no usable warehouse is supplied,
 * most overloads fall back to a per-request "WmsWareHouses" value, the user's permitted
 * warehouses, or the warehouse cached in the session, and they throw when the user is not logged
 * in or no warehouse is cached.
 */
using Quantum.Framework;
using Quantum.Framework.QuantumContexts;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Common;
using System;
using System.Linq;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.RoleManage.IService;
using SCM.Contract.Common;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// unity容器管理类
    /// </summary>
    public static class UnityTool
    {
        /// <summary>
        /// 获取容器 (called as whModel.GetCreateChildContainer() and GetCreateChildContainer&lt;WHConfigQueryDTO&gt;(whModel))
        /// </summary>
        public static IWorkContextScope GetCreateChildContainer<T>(this T whModel) where T : WHConfigQueryDTO
        {
            // The cast makes the call bind to the non-generic by-value overload rather than back
            // to this generic method, so there is no recursion, and a model lacking both WH_GID
            // and WH_DATABASE gets a scope with no switch applied.
            return GetCreateChildContainer((WHConfigQueryDTO)whModel);
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWorkContextScope GetCreateChildContainer(ref WHConfigQueryDTO whModel)
        {

            // Every overload starts with this guard, because the new scope and the factory are
            // both derived from the ambient work context.
            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            var workContextScope = QuantumContexts.Context.CreateScopeWithWorkContextForNewTask();

            //运用新的容器分配依赖，有变动也不会影响现有对象实例
            var context = workContextScope.WorkContext.Resolve<ISwitchDbContextFactory>();
            var cache = CacheManager.GetCache();
            // A model counts as usable when it is non-null and has either a WH_GID or a
            // WH_DATABASE; one of the two is enough.
            if (whModel != null && (!string.IsNullOrEmpty(whModel.WH_GID) || !string.IsNullOrEmpty(whModel.WH_DATABASE)))
            {
                context.Switch(whModel);
                CommonMethod.SetConvertWhModel(whModel);
            }
            else
            {
                // Fallback path: the session warehouse is used only for a logged-in user,
                // otherwise an exception is thrown.
                if (UserContext.IsLogin())
                {
                    var nowUser = UserContext.GetLoginUser();
                    var wareHouse = CommonHelper.GetWarehouseFromSession();
                    if (wareHouse != null)
                    {
                        context.Switch(wareHouse);
                        CommonMethod.SetConvertWhModel(wareHouse);
                    }
                    else
                    {
                        throw new Exception("缓存仓库为空，请检查");
                    }

                    // Writes the session warehouse back through the ref parameter as a new
                    // WHConfigQueryDTO, so the caller learns which warehouse the scope was bound
                    // to.
                    whModel = CommonMethod.MapData<DTO_WMS_WAREHOUSE_INFO, WHConfigQueryDTO>(wareHouse, new WHConfigQueryDTO());
                }
                else
                {
                    throw new Exception("用户登录失效，请检查");
                }
            }

            return workContextScope;
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWorkContextScope GetCreateChildContainer(WHConfigQueryDTO whModel)
        {

            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            var workContextScope = QuantumContexts.Context.CreateScopeWithWorkContextForNewTask();

            //运用新的容器分配依赖，有变动也不会影响现有对象实例
            var context = workContextScope.WorkContext.Resolve<ISwitchDbContextFactory>();
            // Unlike the ref overload, an unusable or null model is not an error here: the scope
            // is returned unswitched and there is no session fallback.
            if (whModel != null && (!string.IsNullOrEmpty(whModel.WH_GID) || !string.IsNullOrEmpty(whModel.WH_DATABASE)))
            {
                context.Switch(whModel);
                CommonMethod.SetConvertWhModel(whModel);
            }
            return workContextScope;
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWorkContextScope GetCreateChildContainer(DTO_WMS_WAREHOUSE_INFO whModel)
        {

            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            var workContextScope = QuantumContexts.Context.CreateScopeWithWorkContextForNewTask();

            //运用新的容器分配依赖，有变动也不会影响现有对象实例
            var context = workContextScope.WorkContext.Resolve<ISwitchDbContextFactory>();
            // Same rule as the WHConfigQueryDTO overload, applied to a warehouse info object,
            // which can be passed straight to Switch.
            if (whModel != null && (!string.IsNullOrEmpty(whModel.WH_GID) || !string.IsNullOrEmpty(whModel.WH_DATABASE)))
            {
                context.Switch(whModel);
                CommonMethod.SetConvertWhModel(whModel);
            }
            return workContextScope;
        }
        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWorkContextScope GetCreateChildContainer(string whgid)
        {
            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            var workContextScope = QuantumContexts.Context.CreateScopeWithWorkContextForNewTask();
            var context = workContextScope.WorkContext.Resolve<ISwitchDbContextFactory>();
            var cache = CacheManager.GetCache();
            // The global check is computed before the empty check, so it also runs when whgid is
            // null or empty.
            var isglb = CommonMethod.IsGlobalWh(whgid);
            // A non-empty id is resolved against the user's permitted warehouses. An empty id uses
            // the session warehouse directly.
            if (!string.IsNullOrEmpty(whgid))
            {
                if (UserContext.IsLogin())
                {
                    DTO_WMS_WAREHOUSE_INFO wh = null;
                    var nowUser = UserContext.GetLoginUser();
                    WHConfigQueryDTO whModel = null;
                    // A warehouse config is only fetched for a non-global id; it serves as the
                    // second choice when the id is not among the permitted warehouses.
                    if (!isglb)
                    {
                        whModel = SCMRoleManageClinet.GetInstance().GetWHConfigByWHGID(whgid);
                    }
                    var wareHouses = CommonMethod.GetCheckWmsWareHousesRight(nowUser).GetListWmsWareHouses();
                    var whThridparty = CommonMethod.GetThridWhconfigs();
                    if (!StringHelper.IsEmpty(whThridparty))
                    {
                        // Warehouses listed in the third-party configs are removed from the
                        // candidates, so a third-party id can only be bound through the fetched
                        // config.
                        wareHouses.RemoveAll(w => whThridparty.Any(t => t.WH_GID == w.WH_GID));
                    }
                    if (wareHouses != null && wareHouses.Count > 0)
                    {
                        if (isglb)
                        {
                            // A global id is not matched by value: the first permitted warehouse
                            // is taken, whatever its WH_GID.
                            wh = wareHouses.First();
                        }
                        else
                        {
                            wh = wareHouses.FirstOrDefault(f => f.WH_GID == whgid);
                        }
                        // The match must carry an id or a database to be switched to. Example:
                        // whgid "W1" not global, permitted [W0, W1] → W1 is switched; permitted
                        // [W0] but config found → the config is used; neither → the session path
                        // below.
                        if (wh != null && (!string.IsNullOrEmpty(wh.WH_GID) || !string.IsNullOrEmpty(wh.WH_DATABASE)))
                        {
                            context.Switch(wh);
                            CommonMethod.SetConvertWhModel(wh);
                        }
                        else
                        {
                            if (whModel != null)
                            {
                                context.Switch(whModel);
                                CommonMethod.SetConvertWhModel(whModel);
                            }
                            else
                            {
                                // Recurses with an empty id to fall back on the session warehouse;
                                // the caller receives the scope created by that call.
                                return GetCreateChildContainer(string.Empty);
                            }
                        }
                    }
                    else
                    {
                        // With no permitted warehouses left after filtering, only the fetched
                        // config can be used, otherwise the session fallback applies.
                        if (whModel != null)
                        {
                            context.Switch(whModel);
                            CommonMethod.SetConvertWhModel(whModel);
                        }
                        else
                        {
                            return GetCreateChildContainer(string.Empty);
                        }

                    }
                }
                else
                {
                    throw new Exception("用户登录失效，请检查");
                }
            }
            else
            {
                if (UserContext.IsLogin())
                {
                    var nowUser = UserContext.GetLoginUser();
                    var wareHouse = CommonHelper.GetWarehouseFromSession();
                    // Here the session warehouse must also carry an id or a database, which the
                    // parameterless overload does not check.
                    if (wareHouse != null && (!string.IsNullOrEmpty(wareHouse.WH_GID) || !string.IsNullOrEmpty(wareHouse.WH_DATABASE)))
                    {
                        context.Switch(wareHouse);
                        CommonMethod.SetConvertWhModel(wareHouse);
                    }
                    else
                    {
                        throw new Exception("缓存仓库为空，请检查");
                    }
                }
                else
                {
                    throw new Exception("用户登录失效，请检查");
                }
            }

            return workContextScope;
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWorkContextScope GetCreateChildContainer()
        {
            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            var workContextScope = QuantumContexts.Context.CreateScopeWithWorkContextForNewTask();
            // A warehouse stored for the current request under "WmsWareHouses" takes precedence
            // over the session warehouse.
            var whModelForRequestTemp = PerRequestData.GetCallContextValue("WmsWareHouses") as DTO_WMS_WAREHOUSE_INFO;
            if (whModelForRequestTemp != null)
            {
                // Delegates to the warehouse-info overload, which creates and switches its own
                // scope; that scope is the one returned.
                return GetCreateChildContainer(whModelForRequestTemp);
            }
            var context = workContextScope.WorkContext.Resolve<ISwitchDbContextFactory>();
            var cache = CacheManager.GetCache();
            var wareHouse = CommonHelper.GetWarehouseFromSession();
            // A missing session warehouse is an error. A present one is switched without checking
            // its WH_GID or WH_DATABASE.
            if (wareHouse != null)
            {
                context.Switch(wareHouse);
                CommonMethod.SetConvertWhModel(wareHouse);
            }
            else
            {
                throw new Exception("缓存仓库为空，请检查");
            }

            return workContextScope;
        }

        /// <summary>
        /// Reuses the current work context when it already yields a warehouse id through
        /// CommonMethod.GetWhGidNew, avoiding a second switch. Otherwise it delegates to
        /// GetUnityContainer(), which binds from the request or session.
        /// </summary>
        public static IWmsWorkContext GetUnityContainerNew()
        {
            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            // This reads the context through GetCurrentWorkContxt, whereas the other overloads
            // cast CurrentWorkContext with as.
            IWmsWorkContext nowWmsWorkContext = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            if (!string.IsNullOrEmpty(CommonMethod.GetWhGidNew(nowWmsWorkContext)))
            {
                return nowWmsWorkContext;
            }
            return GetUnityContainer();
        }



        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWmsWorkContext GetUnityContainer()
        {
            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            // The current context must implement IWmsWorkContext. If it does not, the as cast
            // yields null and the following Resolve call throws instead of returning a context.
            IWmsWorkContext nowWmsWorkContext = QuantumContexts.Context.CurrentWorkContext as IWmsWorkContext;
            // Same precedence as the scope version: the per-request warehouse wins over the
            // session warehouse.
            var whModelForRequestTemp = PerRequestData.GetCallContextValue("WmsWareHouses") as DTO_WMS_WAREHOUSE_INFO;
            if (whModelForRequestTemp != null)
            {
                return GetUnityContainer(whModelForRequestTemp);
            }

            // The factory comes from the current context, not from a new scope, so Switch rebinds
            // the context the caller is already using.
            var context = nowWmsWorkContext.Resolve<ISwitchDbContextFactory>();
            var cache = CacheManager.GetCache();
            var wareHouse = CommonHelper.GetWarehouseFromSession();
            if (wareHouse != null)
            {
                context.Switch(wareHouse);
                CommonMethod.SetConvertWhModel(wareHouse);
            }
            else
            {
                throw new Exception("缓存仓库为空，请检查");
            }
            return nowWmsWorkContext;
        }
        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWmsWorkContext GetUnityContainer(string whgid)
        {
            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            IWmsWorkContext nowWmsWorkContext = QuantumContexts.Context.CurrentWorkContext as IWmsWorkContext;
            ISwitchDbContextFactory context = nowWmsWorkContext.Resolve<ISwitchDbContextFactory>();
            var cache = CacheManager.GetCache();
            // Follows the same selection order as GetCreateChildContainer(string): a permitted
            // match, then the fetched config, then the session warehouse. The difference is that
            // the current context is switched and returned.
            var isglb = CommonMethod.IsGlobalWh(whgid);
            if (!string.IsNullOrEmpty(whgid))
            {
                if (UserContext.IsLogin())
                {
                    var nowUser = UserContext.GetLoginUser();

                    WHConfigQueryDTO whModel = null;
                    if (!isglb)
                    {
                        whModel = SCMRoleManageClinet.GetInstance().GetWHConfigByWHGID(whgid);
                        // The converted model is set from the fetched config immediately, before
                        // the selection below, and a later SetConvertWhModel call replaces it when
                        // a permitted warehouse matches.
                        CommonMethod.SetConvertWhModel(whModel);
                    }
                    var wareHouses = CommonMethod.GetCheckWmsWareHousesRight(nowUser).GetListWmsWareHouses();
                    DTO_WMS_WAREHOUSE_INFO wh = null;
                    var whThridparty = CommonMethod.GetThridWhconfigs();
                    if (!StringHelper.IsEmpty(whThridparty))
                    {
                        wareHouses.RemoveAll(w => whThridparty.Any(t => t.WH_GID == w.WH_GID));
                    }
                    if (wareHouses != null && wareHouses.Count > 0)
                    {
                        if (isglb)
                        {
                            wh = wareHouses.First();
                        }
                        else
                        {
                            wh = wareHouses.FirstOrDefault(f => f.WH_GID == whgid);
                        }
                        if (wh != null && (!string.IsNullOrEmpty(wh.WH_GID) || !string.IsNullOrEmpty(wh.WH_DATABASE)))
                        {
                            context.Switch(wh);
                            CommonMethod.SetConvertWhModel(wh);
                        }
                        else
                        {
                            if (whModel != null)
                            {
                                context.Switch(whModel);
                                CommonMethod.SetConvertWhModel(whModel);
                            }
                            else
                            {
                                // The empty-id call re-reads the current context and switches it
                                // to the session warehouse, and it throws if that warehouse lacks
                                // both an id and a database.
                                return GetUnityContainer(string.Empty);
                            }
                        }
                    }
                    else
                    {
                        if (whModel != null)
                        {
                            context.Switch(whModel);
                            CommonMethod.SetConvertWhModel(whModel);
                        }
                        else
                        {
                            return GetUnityContainer(string.Empty);
                        }
                    }
                }
                else
                {
                    throw new Exception("用户登录失效，请检查");
                }
            }
            else
            {
                if (UserContext.IsLogin())
                {
                    var nowUser = UserContext.GetLoginUser();
                    var wareHouse = CommonHelper.GetWarehouseFromSession();
                    // A session warehouse with neither WH_GID nor WH_DATABASE is treated like a
                    // missing one.
                    if (wareHouse != null && (!string.IsNullOrEmpty(wareHouse.WH_GID) || !string.IsNullOrEmpty(wareHouse.WH_DATABASE)))
                    {
                        context.Switch(wareHouse);
                        CommonMethod.SetConvertWhModel(wareHouse);
                    }
                    else
                    {
                        throw new Exception("缓存仓库为空，请检查");
                    }

                }
                else
                {
                    throw new Exception("用户登录失效，请检查");
                }
            }

            return nowWmsWorkContext;
        }
        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWmsWorkContext GetUnityContainer(ref WHConfigQueryDTO whModel)
        {

            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            IWmsWorkContext nowWmsWorkContext = QuantumContexts.Context.CurrentWorkContext as IWmsWorkContext;
            var context = nowWmsWorkContext.Resolve<ISwitchDbContextFactory>();
            var cache = CacheManager.GetCache();
            if (whModel != null && (!string.IsNullOrEmpty(whModel.WH_GID) || !string.IsNullOrEmpty(whModel.WH_DATABASE)))
            {
                // In this overload the converted model is set before the switch. Other overloads
                // call Switch first.
                CommonMethod.SetConvertWhModel(whModel);
                context.Switch(whModel);
            }
            else
            {
                if (UserContext.IsLogin())
                {
                    var nowUser = UserContext.GetLoginUser();
                    var wareHouse = CommonHelper.GetWarehouseFromSession();
                    if (wareHouse != null)
                    {
                        // On the session path only the factory is switched; SetConvertWhModel is
                        // not called for the session warehouse here.
                        context.Switch(wareHouse);
                    }
                    else
                    {
                        throw new Exception("缓存仓库为空，请检查");
                    }

                    // As in the scope version, the caller's variable is replaced by a mapped copy
                    // of the session warehouse.
                    whModel = CommonMethod.MapData<DTO_WMS_WAREHOUSE_INFO, WHConfigQueryDTO>(wareHouse, new WHConfigQueryDTO());
                }
                else
                {
                    throw new Exception("用户登录失效，请检查");
                }
            }

            return nowWmsWorkContext;


        }
        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWmsWorkContext GetUnityContainer(this WHConfigQueryDTO whModel)
        {

            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            // Extension form for a config model: it switches only when the model has an id or a
            // database, and otherwise returns the current context unchanged, with no fallback.
            IWmsWorkContext nowWmsWorkContext = (QuantumContexts.Context.CurrentWorkContext) as IWmsWorkContext;

            var context = nowWmsWorkContext.Resolve<ISwitchDbContextFactory>();
            if (whModel != null && (!string.IsNullOrEmpty(whModel.WH_GID) || !string.IsNullOrEmpty(whModel.WH_DATABASE)))
            {
                context.Switch(whModel);
                CommonMethod.SetConvertWhModel(whModel);
            }
            return nowWmsWorkContext;
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWmsWorkContext GetUnityContainer(DTO_WMS_WAREHOUSE_INFO whModel)
        {

            if (QuantumContexts.Context.CurrentWorkContext == null)
            {
                throw new Exception("Current WorkContext为空, 请检查调用路径, 分析WorkContext为何为NULL, 理论设计上该值不应该为NULL");
            }
            IWmsWorkContext nowWmsWorkContext = (QuantumContexts.Context.CurrentWorkContext) as IWmsWorkContext;

            // Same rule as the config extension, for a warehouse info object; the per-request
            // warehouse from GetUnityContainer() reaches this overload.
            var context = nowWmsWorkContext.Resolve<ISwitchDbContextFactory>();
            if (whModel != null && (!string.IsNullOrEmpty(whModel.WH_GID) || !string.IsNullOrEmpty(whModel.WH_DATABASE)))
            {
                context.Switch(whModel);
                CommonMethod.SetConvertWhModel(whModel);
            }
            return nowWmsWorkContext;

        }
        /// <summary>
        /// 获取容器
        /// </summary>
        public static IWorkContextScope GetUnityContainerByWareHouse(DTO_LOGIN_USER_INFO loginUser, WHConfigQueryDTO whModel = null)
        {
            // Returns a new scope through one of three GetCreateChildContainer overloads. It has
            // no work-context guard of its own, because each of those overloads checks it.
            IWorkContextScope workContextScope = null;
            var cache = CacheManager.GetCache();
            // Stricter than the overloads it calls: only a non-whitespace WH_DATABASE qualifies. A
            // model with just a WH_GID therefore goes to the session path.
            if (whModel != null && !string.IsNullOrWhiteSpace(whModel.WH_DATABASE))
            {
                workContextScope = GetCreateChildContainer(whModel);
            }
            else
            {
                var wareHouse = CommonHelper.GetWarehouseFromSession();
                if (wareHouse != null)
                {
                    // The session warehouse is preferred over the user's own warehouse id.
                    workContextScope = GetCreateChildContainer(wareHouse);
                }
                else
                {
                    // loginUser is only dereferenced on this last branch, so it may be null when a
                    // model or a session warehouse is available. The string overload then
                    // validates login and permissions for WHID.
                    workContextScope = GetCreateChildContainer(loginUser.WHID);
                }
            }
            return workContextScope;
        }
    }
}
