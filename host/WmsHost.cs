using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.WorkContexts.WmsWorkContexts;
using SCM.StandIns;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// Builds the web host: the Autofac container filled by the service assembly's own registrations
    /// (IQuantumServiceRegister, IQuantumAdvancedServcieRegister), and the HTTP routes of its services.
    /// </summary>
    public static class WmsHost
    {
        public static readonly Assembly ServiceAssembly = typeof(SCM.WMS7.Service.Version.VersionService).Assembly;

        private static readonly string[] SplitAssemblyNames = { "SCM.WMS7.DTO", "SCM.WMS7.Model", "SCM.Contract.WMS7", "SCM.Contract.Common" };

        // src/Tools/SystemListener: the process-wide unit-of-work listener (it stamps the warehouse on
        // added rows); its handlers are static, so it starts once per process.
        private static readonly Lazy<bool> SystemListenerStarted = new(() =>
        {
            // The code names its types by assembly-qualified names of the assemblies it was split into
            // ("SCM.WMS7.DTO.Query.VReceiptListQueryDTO,SCM.WMS7.DTO", DDLHelper.GetClassType ...); here they are
            // all the service assembly, which answers for those names.
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                SplitAssemblyNames.Contains(new AssemblyName(e.Name).Name) ? ServiceAssembly : null;
            SCM.WMS7.Service.Tools.SystemListener.Start();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>.Notified += NotifyTopicSubscribers;
            System.Diagnostics.DiagnosticListener.AllListeners.Subscribe(new RolledBackChanges());
            return true;
        });

        /// <summary>
        /// A transaction that a service rolls back (its own catch: Rollback, then an answer) drops the changes its
        /// context still tracks, as UnitOfWorkWrap.Reset drops them, so that the request's commit does not write
        /// what the service rolled back.
        /// </summary>
        private sealed class RolledBackChanges : IObserver<System.Diagnostics.DiagnosticListener>, IObserver<System.Collections.Generic.KeyValuePair<string, object>>
        {
            private static readonly string RolledBack = Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.TransactionRolledBack.Name;

            public void OnNext(System.Diagnostics.DiagnosticListener listener)
            {
                if (listener.Name == Microsoft.EntityFrameworkCore.DbLoggerCategory.Name)
                    listener.Subscribe(this, name => name == RolledBack);
            }

            public void OnNext(System.Collections.Generic.KeyValuePair<string, object> e)
            {
                if (e.Key != RolledBack || e.Value is not Microsoft.EntityFrameworkCore.Diagnostics.TransactionEndEventData { Context: { } context })
                    return;
                foreach (var entry in context.ChangeTracker.Entries().Where(x => x.State is Microsoft.EntityFrameworkCore.EntityState.Added
                             or Microsoft.EntityFrameworkCore.EntityState.Modified or Microsoft.EntityFrameworkCore.EntityState.Deleted).ToList())
                    entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            }

            public void OnCompleted() { }

            public void OnError(Exception error) { }
        }

        /// <summary>
        /// The entities that the services hand to their unit of work (UnitOfWork.Notify) go, when it commits, to the
        /// topic subscribers that src/Tools/ServiceRegister.cs registers (ISubscriberTopic: field, system-data and
        /// billing-field changes), each taking the entities of a topic it subscribes to together (a SKU and its rule row are one change), as the framework's unit of work handed
        /// them on; nothing in the tree does.
        /// </summary>
        private static void NotifyTopicSubscribers(object unitOfWork, IWorkContext work, System.Collections.Generic.IReadOnlyList<object> entities)
        {
            if (work is not IWmsWorkContext unity)
                return;
            foreach (var subscriber in unity.ResolveAll<SCM.WMS7.Service.Common.Subscriber.ISubscriberTopic>())
                foreach (var group in entities.Where(e => subscriber.IsTopic(Castle.DynamicProxy.ProxyUtil.GetUnproxiedType(e)))
                             .GroupBy(e => subscriber.Topic(Castle.DynamicProxy.ProxyUtil.GetUnproxiedType(e))))
                    subscriber.Notifies((System.Collections.IList)group.ToList());
        }

        public static WebApplication CreateApp(string[] args)
        {
            _ = SystemListenerStarted.Value;
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            var configuration = builder.Configuration;
            var address = configuration["Host:Address"] ?? "127.0.0.1";
            var port = configuration["Host:Port"] ?? "5080";
            builder.WebHost.UseUrls($"http://{address}:{port}");
            SCM.StandIns.SuiteSettings.Load(configuration);
            var connectionString = configuration.GetConnectionString("scmwms");
            if (!string.IsNullOrEmpty(connectionString) && configuration.GetValue("Database:CreateSchema", true))
                SchemaSetup.EnsureCreated(connectionString);
            // The public (default) warehouse database that a context made without a warehouse uses.
            SCM.WMS7.Model.Models.scmwmsContext.DefaultConnectionString = connectionString;

            // The framework's object mapper, which WmsAutoMapper.Mapper resolves from the root provider.
            builder.Services.AddWmsAutoMapper();
            // GET /health: the warehouse databases' health check (src/HealthCheck).
            builder.Services.AddHealthChecks().AddCheck<DatabaseHealth>("database");
            var serviceRegisters = RegisterTypes<IQuantumServiceRegister>();
            foreach (var register in serviceRegisters)
                register.ConfigureServices(builder.Services, configuration, builder.Environment);

            builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
            builder.Host.ConfigureContainer<ContainerBuilder>(container =>
            {
                var containerRegisters = RegisterTypes<IQuantumAdvancedServcieRegister>();
                // The other systems of the suite that the services call, as their stand-ins.
                container.RegisterType<SCM.StandIns.MQProducerService>().As<SCM.Contract.WebWork.IService.IMQProducerService>().SingleInstance();
                container.RegisterType<WmsSysCodeConverter>().As<SCM.Contract.ConvertValue.WMS7.IConvertSysCode>().SingleInstance();
                container.RegisterType<WmsAttrCodeConverter>().As<SCM.Contract.ConvertValue.WMS7.IConvertAttrCode>().SingleInstance();
                container.RegisterType<SCM.StandIns.SuitePrivateSysCodeConverter>().As<SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>().SingleInstance();
                // It keeps the type SetType names, so each resolve gets its own.
                container.RegisterType<SCM.StandIns.SuiteManufactureProcessConverter>().As<SCM.Contract.ConvertValue.Configration.IConvertManufactureProcesses>().InstancePerDependency();
                container.RegisterType<SCM.StandIns.ConfigrationBaseInfoService>().As<SCM.Configration.Service.Interface.IBaseInfoService>().SingleInstance();
                container.RegisterType<SCM.StandIns.EAPHandlerService595>().As<SCM.EAP.ServiceContract.Service.Interface.IEAPHandlerService595>().SingleInstance();
                container.RegisterType<SCM.TMS7.Service.TMS7Service>().AsSelf().SingleInstance();
                container.RegisterType<WmsMessageService>().As<SCM.WMS7.DTO.QueryForSplit.IMessageService>().SingleInstance();
                container.RegisterType<WarehouseControlStandIn>().As<SCM.WMS7.DTO.Setup.IWarehouseControlService>().SingleInstance();
                // The warehouse database of the request's unit of work, which BillingService resolves.
                container.RegisterType<SCM.WMS7.DTO.Interface.DbFactory>().As<SCM.WMS7.DTO.Interface.IDbFactory>().InstancePerLifetimeScope();
                foreach (var register in containerRegisters)
                    register.ConfigureContainer(container, configuration, builder.Environment);
                RegisterDataLayerConstructors(container);
                RegisterApplicationServices(container);
            });

            var app = builder.Build();
            // A scope made from a work context for background work (ScopedTask, CreateScopeWithWorkContextForNewTask)
            // works on the parent's warehouse database, as the framework's application pointed it there.
            DefaultWmsWorkContext.ScopeCreated = (parent, child) =>
            {
                var warehouse = parent.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
                if (!string.IsNullOrEmpty(warehouse?.WH_DATABASE))
                    child.Resolve<SCM.WMS7.Service.Tools.ISwitchDbContextFactory>().Switch(warehouse);
            };
            // The signed-in user's warehouse becomes the request's (its configuration, database and
            // WH_GID in the request's scope), as the framework's request pipeline did.
            app.Use(async (http, next) =>
            {
                var warehouse = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.CurDeskWareHouse;
                if (warehouse != null)
                    http.RequestServices.GetService<SCM.WMS7.Service.Tools.ISwitchDbContextFactory>()?.Switch(warehouse);
                await next();
            });
            var catalog = ServiceCatalog.FromContainer(app.Services.GetAutofacRoot(), ServiceAssembly);
            app.MapServiceApi(catalog);
            app.MapHealthChecks("/health");
            // The copilot's model (src/LargeLanguageModel), at the address ApiUrls:SCM.RoleManage.Apis names.
            app.MapCopilotStandIn();
            app.MapDanNiaoStandIn();
            app.MapJdStandIn();
            app.MapSfStandIn();
            app.MapKd100StandIn();
            app.MapYunDaStandIn();
            app.MapYuanTongStandIn();
            app.MapBestStandIn();
            app.MapKuaYueStandIn();
            app.MapShenTongStandIn();
            app.MapZhongTongStandIn();
            app.MapKuaiDiNiaoStandIn();
            app.MapRoleManageStandIn();
            app.MapConfigrationStandIn();
            app.MapSapInvStandIn();
            app.MapDecStandIn();
            app.MapCaiNiaoStandIn();
            app.MapDouYinStandIn();
            app.MapDWStandIn();
            app.MapKOPStandIn();
            app.MapVipShopStandIn();
            app.MapWxVideoStandIn();
            app.MapTmsStandIn();
            app.MapAmsStandIn();
            app.MapCloudStandIn();
            app.MapDataBalanceStandIn();
            app.MapOmsStandIn();
            app.MapMitanoOpenApiStandIn();
            app.MapPelrirelStandIn();
            app.MapCalvinixU9StandIn();
            app.MapLfQrPushStandIn();
            app.MapErpInvStandIn();
            app.MapQrTraceStandIn();
            app.MapSerialParseApiStandIn();
            app.MapFtpStandIn();
            // The WMS web API that another warehouse's WMS calls (this product), at ApiUrls:SCM.WMS7.Apis.
            app.MapWmsWebApi();
            // The addresses of Suite:Urls follow the port the host listens on, as the stand-ins' own settings do.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                foreach (var key in SuiteSettings.Urls.Keys.ToList())
                    SuiteSettings.Urls[key] = app.Configuration["Suite:Urls:" + key];
            });
            foreach (var key in SuiteSettings.Urls.Keys.ToList())
                app.FollowListeningPort("Suite:Urls:" + key);
            return app;
        }

        /// <summary>The first commit's registration classes that are built, one instance each.</summary>
        private static T[] RegisterTypes<T>()
        {
            return ServiceAssembly.GetTypes()
                .Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (T)Activator.CreateInstance(t))
                .ToArray();
        }


        /// <summary>
        /// The application services (IAppService) and web APIs (IDynamicWebApi), which the framework's host
        /// found by convention and served (the first commit's registrations name none of them): each by
        /// itself and by its interfaces, unless a registration above already answers for it.
        /// </summary>
        private static void RegisterApplicationServices(ContainerBuilder container)
        {
            var types = ServiceAssembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.IsNested
                            && (typeof(SCM.WMS7.Service.Common.ApplicationService.IAppService).IsAssignableFrom(t)
                                || typeof(Panda.DynamicWebApi.IDynamicWebApi).IsAssignableFrom(t)));
            foreach (var type in types)
                container.RegisterType(type).AsSelf().AsImplementedInterfaces().PreserveExistingDefaults().InstancePerLifetimeScope();
        }

        /// <summary>
        /// The framework's repositories and unit of work have several constructors that the container could
        /// fill; as the framework did, they are built over the scope's context factory.
        /// </summary>
        private static void RegisterDataLayerConstructors(ContainerBuilder container)
        {
            container.RegisterGeneric(typeof(Quantum.FrameWorkCore.EFEx.CrudRepository<>))
                .UsingConstructor(typeof(Quantum.FrameWorkCore.EFEx.IDbContextFactory)).AsSelf().InstancePerLifetimeScope();
            container.RegisterType<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .UsingConstructor(typeof(Quantum.FrameWorkCore.EFEx.IDbContextFactory)).AsSelf().InstancePerLifetimeScope();
            container.RegisterType<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>()
                .UsingConstructor(typeof(Quantum.FrameWorkCore.EFEx.IDbContextFactory)).AsSelf().InstancePerLifetimeScope();
        }
    }
}
