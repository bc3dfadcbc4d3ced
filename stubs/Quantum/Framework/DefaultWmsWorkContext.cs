// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the work context that the
// host registers per container scope (see AddWmsWorkContext). It resolves from the scope's provider
// (Autofac when the host uses it: named services through ResolveNamed), builds unregistered concrete
// classes like the Unity container did, and carries the warehouse and values of the unit of work.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::Autofac;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Quantum.FrameWorkCore.CommonModels;
    using global::Quantum.FrameWorkCore.UserSession;
    using global::SCM.RoleManage.DTO;

    public class DefaultWmsWorkContext : IWmsWorkContext, IWorkContextIdentity, IWorkContextTenant
    {
        private const string WarehouseKey = "WmsWareHouses";
        private readonly IServiceProvider serviceProvider;
        private readonly ConcurrentDictionary<string, object> paras = new ConcurrentDictionary<string, object>();
        private string whGid;

        /// <summary>
        /// Called when a child scope is made from a context (<see cref="CreateScopeWithWorkContextForNewTask"/>),
        /// with the parent and the child, after the child took over the parent's warehouse and values; the
        /// application uses it to point the child at the parent's database.
        /// </summary>
        public static Action<IWmsWorkContext, IWmsWorkContext> ScopeCreated { get; set; }

        public DefaultWmsWorkContext(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public IServiceProvider ServiceProvider => serviceProvider;

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        /// <summary>The service for the type; see <see cref="IWorkContext.Resolve{T}"/>.</summary>
        public object Resolve(Type type)
        {
            if (type == typeof(IWmsWorkContext) || type == typeof(IWorkContext) || type == typeof(DefaultWmsWorkContext))
                return this;
            if (instances.TryGetValue(type, out var registered))
                return registered;
            // The configuration of the context's warehouse (its entry in the suite settings), one copy per context.
            if (type == typeof(WHConfigQueryDTO) && global::SCM.StandIns.SuiteSettings.FindWarehouse(GetWhGid()) is WHConfigQueryDTO wh)
                return instances.GetOrAdd(type, _ => global::SCM.StandIns.ObjectCopy.To<WHConfigQueryDTO>(wh));
            var service = serviceProvider.GetService(type);
            if (service != null)
                return service;
            if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters)
                return ActivatorUtilities.CreateInstance(serviceProvider, type);
            throw new InvalidOperationException($"No service is registered for {type.FullName}.");
        }

        public T Resolve<T>(string name)
        {
            if (name == null)
                return Resolve<T>();
            var scope = serviceProvider.GetService(typeof(ILifetimeScope)) as ILifetimeScope;
            if (scope != null && scope.IsRegisteredWithName<T>(name))
                return scope.ResolveNamed<T>(name);
            if (serviceProvider is IKeyedServiceProvider keyed)
            {
                var service = keyed.GetKeyedService(typeof(T), name);
                if (service != null)
                    return (T)service;
            }
            throw new InvalidOperationException($"No service {typeof(T).FullName} is registered under the name '{name}'.");
        }

        public T ResolveByName<T>(string name)
        {
            return Resolve<T>(name);
        }

        public IEnumerable<T> ResolveAll<T>()
        {
            return serviceProvider.GetServices<T>().ToList();
        }

        public T CR<T>(T instance = default(T))
        {
            return instance != null ? instance : Resolve<T>();
        }

        private readonly ConcurrentDictionary<Type, object> instances = new ConcurrentDictionary<Type, object>();

        public void RegisterIfMissing<T>(T instance)
        {
            if (instance != null)
                instances.TryAdd(typeof(T), instance);
        }

        public global::Quantum.FrameWorkCore.EFEx.CrudRepositoryBase GetRepository()
        {
            return Resolve<global::Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }

        public void CommitInNewConnection()
        {
            Commit(true);
        }

        public IWorkContextScope CreateScopeWithWorkContextForNewTask()
        {
            // From the root provider when the host has started, so that a task's scope outlives the request's.
            var root = QuantumContexts.Context.RootServiceProvider ?? serviceProvider;
            var factory = root.GetRequiredService<IServiceScopeFactory>();
            var scope = factory.CreateScope();
            var child = scope.ServiceProvider.GetService<IWmsWorkContext>() ?? new DefaultWmsWorkContext(scope.ServiceProvider);
            if (child is DefaultWmsWorkContext wms)
            {
                wms.whGid = this.whGid;
                wms.user = this.user;
                wms.ssid = this.ssid;
                foreach (var pair in paras)
                    wms.paras[pair.Key] = pair.Value;
            }
            ScopeCreated?.Invoke(this, child);
            return new WorkContextScope(scope, child);
        }

        public IWmsWorkContext CloneForBackThread(string whGid)
        {
            // The scope lives as long as the context it carries: it is not disposed here, the services it
            // makes go with the background work.
            var scope = CreateScopeWithWorkContextForNewTask();
            var child = (IWmsWorkContext)scope.WorkContext;
            if (!string.IsNullOrEmpty(whGid))
                child.SetWhGid(whGid);
            return child;
        }

        public string GetWhGid()
        {
            if (!string.IsNullOrEmpty(whGid))
                return whGid;
            var wh = PerRequestData.GetCallContextValue(WarehouseKey) as DTO_WMS_WAREHOUSE_INFO;
            if (!string.IsNullOrEmpty(wh?.WH_GID))
                return wh.WH_GID;
            return UserContext.GetLoginUser()?.WHID;
        }

        public string Warehouse() => GetWhGid();

        public string WHID => GetWhGid();

        public string WarehouseId => GetWhGid();

        public void SetWhGid(string whGid)
        {
            this.whGid = whGid;
        }

        public WHConfigQueryDTO GetWh() => Resolve<WHConfigQueryDTO>();

        public WHConfigQueryDTO GetCurrentWhConfig() => GetWh();

        private DTO_LOGIN_USER_INFO user;
        private string ssid;

        public DTO_LOGIN_USER_INFO User => user ?? UserContext.GetLoginUser();

        public void SetUser(DTO_LOGIN_USER_INFO user)
        {
            this.user = user;
        }

        public void SetUserSession(string ssid)
        {
            this.ssid = ssid;
            UserContext.SetUserSessionID(ssid);
        }

        public void Commit(bool acceptAllChangesOnSuccess = true)
        {
            this.GetDbContext().SaveChanges(acceptAllChangesOnSuccess);
            PublishMessages();
        }

        private readonly List<global::Quantum.FrameWorkCore.WebUI.MessageInfo> messages = new List<global::Quantum.FrameWorkCore.WebUI.MessageInfo>();

        /// <summary>Raised after a successful Commit with the messages registered on the context before it.</summary>
        public static event Action<IWmsWorkContext, IReadOnlyList<global::Quantum.FrameWorkCore.WebUI.MessageInfo>> MessagesCommitted;

        public void RegisterMessage(global::Quantum.FrameWorkCore.WebUI.MessageInfo message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            lock (messages)
                messages.Add(message);
        }

        private void PublishMessages()
        {
            global::Quantum.FrameWorkCore.WebUI.MessageInfo[] committed;
            lock (messages)
            {
                if (messages.Count == 0)
                    return;
                committed = messages.ToArray();
                messages.Clear();
            }
            foreach (var message in committed)
                global::Quantum.FrameWorkCore.Log.LogEx.LogBusinessByID(message.TransactionID ?? message.ID,
                    "Message " + message.ID + " (warehouse " + message.WH_ID + "): " + global::Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(message.Message?.Info));
            MessagesCommitted?.Invoke(this, committed);
        }

        public void Commit(Action afterCommit)
        {
            Commit(true);
            afterCommit?.Invoke();
        }

        public int SaveChanges()
        {
            return this.GetDbContext().SaveChanges();
        }

        public void DiscardChanges()
        {
            this.GetDbContext().ChangeTracker.Clear();
        }

        public DateTime GetDateTime() => DateTime.Now;

        public string UserId => User?.UserID;

        public string UserName => User?.UserName;

        public string Ssid => ssid ?? UserContext.GetUserSessionID();

        public IWorkContextIdentity Identity => this;

        public IWorkContextTenant Tenant => this;

        public string Ttid => User?.TTID;

        public DateTime SysDate => DateTime.Now;

        public object GetPara(string key)
        {
            return key != null && paras.TryGetValue(key, out var v) ? v : null;
        }

        public void SetPara(string key, object value)
        {
            if (key == null)
                return;
            if (value == null)
                paras.TryRemove(key, out _);
            else
                paras[key] = value;
        }
    }
}
