using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.ResolveAnything;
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

        // src/Tools/SystemListener: the process-wide unit-of-work listener (it stamps the warehouse on
        // added rows); its handlers are static, so it starts once per process.
        private static readonly Lazy<bool> SystemListenerStarted = new(() =>
        {
            SCM.WMS7.Service.Tools.SystemListener.Start();
            return true;
        });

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
            if (serviceRegisters.Length == 0)
                builder.Services.AddWmsWorkContext();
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
                container.RegisterType<SCM.StandIns.ConfigrationBaseInfoService>().As<SCM.Configration.Service.Interface.IBaseInfoService>().SingleInstance();
                container.RegisterType<SCM.StandIns.EAPHandlerService595>().As<SCM.EAP.ServiceContract.Service.Interface.IEAPHandlerService595>().SingleInstance();
                container.RegisterType<SCM.TMS7.Service.TMS7Service>().AsSelf().SingleInstance();
                // The warehouse database of the request's unit of work, which BillingService resolves.
                container.RegisterType<SCM.WMS7.DTO.Interface.DbFactory>().As<SCM.WMS7.DTO.Interface.IDbFactory>().InstancePerLifetimeScope();
                if (containerRegisters.Length == 0)
                    RegisterFramework(container);
                if (serviceRegisters.Length == 0 && containerRegisters.Length == 0)
                    RegisterBuiltServices(container);
                foreach (var register in containerRegisters)
                    register.ConfigureContainer(container, configuration, builder.Environment);
                if (containerRegisters.Length > 0)
                    RegisterDataLayerConstructors(container);
                RegisterApplicationServices(container);
                // The classes of the service assembly that no registration names (GenerateTaskRuleService, which
                // GenerateTaskRuleAppService resolves, ...) are built on demand, one per scope, as the framework's container did.
                container.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(t => t.Assembly == ServiceAssembly)
                    .WithRegistrationsAs(registration => registration.InstancePerLifetimeScope()));
            });

            var app = builder.Build();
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
        /// Stop-gap until src/Tools/ServiceRegister.cs compiles: the database context, unit of work and
        /// repositories that it registers per scope.
        /// </summary>
        private static void RegisterFramework(ContainerBuilder container)
        {
            container.AddScoped(typeof(Quantum.FrameWorkCore.EFEx.IDbContextFactory), typeof(Quantum.FrameWorkCore.EFEx.DbContextFactory<SCM.WMS7.Model.Models.scmwmsContext>))
                .AddScoped<SCM.WMS7.Model.Models.scmwmsContext>();
            // The repositories and the unit of work over the scope's context factory (each has other
            // one-argument constructors too).
            container.RegisterGeneric(typeof(Quantum.FrameWorkCore.EFEx.CrudRepository<>))
                .UsingConstructor(typeof(Quantum.FrameWorkCore.EFEx.IDbContextFactory)).AsSelf().InstancePerLifetimeScope();
            container.RegisterType<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .UsingConstructor(typeof(Quantum.FrameWorkCore.EFEx.IDbContextFactory)).AsSelf().InstancePerLifetimeScope();
            container.RegisterType<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>()
                .UsingConstructor(typeof(Quantum.FrameWorkCore.EFEx.IDbContextFactory)).AsSelf().InstancePerLifetimeScope();
            // The rest of the data layer that src/Tools/ServiceRegister.cs registers per scope.
            container.AddScoped(typeof(SCM.WMS7.Service.Tools.ISwitchDbContextFactory), typeof(SCM.WMS7.Service.Tools.WMSSwitchDbContextFactory))
                .AddScoped<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>()
                .AddScoped(typeof(SCM.WMS7.Service.Common.EFEx.ITemporaryInsertData<>), typeof(SCM.WMS7.Service.Common.EFEx.TemporaryInsertData<>))
                .AddScoped<SCM.RoleManage.DTO.WHConfigQueryDTO>()
                .AddScoped<SCM.WMS7.Model.Models.wh_config>()
                .AddScoped(typeof(SCM.WMS7.Service.OperationLog.IOperationLogProcessor), typeof(SCM.WMS7.Service.OperationLog.OperationLogProcessor));
            // The order interception of the outbound and otransfer processors (ServiceRegister.cs, about line 923).
            container.AddScoped<SCM.WMS7.Service.Common.OrderInterception.IOrderInterceptionManager, SCM.WMS7.Service.Common.OrderInterception.OrderInterceptionManager>()
                .AddScoped<SCM.WMS7.Service.Common.OrderInterception.Provide.IOutboundProcessDataProvide, SCM.WMS7.Service.Common.OrderInterception.Provide.OutboundDefaultProcessDataProvide>()
                .AddScoped<SCM.WMS7.Service.Common.OrderInterception.Provide.IInvOtransferProcessDataProvide, SCM.WMS7.Service.Common.OrderInterception.Provide.InvOtransferDefaultProcessDataProvide>();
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

        /// <summary>
        /// Stop-gap until the first commit's registrations compile: every built service class and web API
        /// class (IDynamicWebApi), by itself and by the interfaces it implements, one instance per request.
        /// </summary>
        private static void RegisterBuiltServices(ContainerBuilder container)
        {
            var services = ServiceAssembly.GetTypes()
                .Where(t => t.IsClass && !t.IsNested && !t.IsAbstract && !t.IsGenericTypeDefinition
                            && (t.Name.EndsWith("Service", StringComparison.Ordinal) && t.GetInterfaces().Any(i => i.Assembly == ServiceAssembly)
                                || typeof(Panda.DynamicWebApi.IDynamicWebApi).IsAssignableFrom(t)))
                .ToList();
            foreach (var type in services)
                container.RegisterType(type).AsSelf().AsImplementedInterfaces().InstancePerLifetimeScope();
            container.RegisterType<SCM.WMS7.Service.HealthCheck.PoolDatabaseHealthCheck>()
                .As<Quantum.Framework.Core.NetCore.HealthCheck.IPoolDatabaseHealthCheck>().InstancePerLifetimeScope();
            // Services with no interface of their own (CollaborateShareService...), by themselves; and the
            // other classes behind the assembly's interfaces (repositories, related data...), where no
            // service took the interface first; the core class before a customer's (CustomsDeclaration,
            // Customized, FENLARIA).
            foreach (var type in ServiceAssembly.GetTypes().Where(t => t.IsClass && !t.IsNested && !t.IsAbstract && !t.IsGenericTypeDefinition && !services.Contains(t))
                         .OrderBy(t => new[] { "CustomsDeclaration", "Customized", "FENLARIA" }.Any(part => (t.Namespace ?? "").Contains(part)) ? 1 : 0))
            {
                if (type.Name.EndsWith("Service", StringComparison.Ordinal))
                    container.RegisterType(type).AsSelf().InstancePerLifetimeScope();
                else if (type.GetInterfaces().Any(i => i.Assembly == ServiceAssembly))
                    container.RegisterType(type).As(type.GetInterfaces().Where(i => i.Assembly == ServiceAssembly).ToArray()).PreserveExistingDefaults().InstancePerLifetimeScope();
            }
            // An interface of the service assembly that one built class alone implements gets that class (as most
            // lines of src/Tools/ServiceRegister.cs register them: the operation log, the location manager...),
            // unless a service above already answers for it (a class whose longest constructors tie is registered below).
            // (Only nested classes: every other class was registered as its interfaces just above, and a second
            // registration would answer twice where a collection is resolved, e.g. ResolveAll<ISubscriber>.)
            var implementations = ServiceAssembly.GetTypes()
                .Where(t => t.IsClass && t.IsNested && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.Name.Contains('<'))
                .SelectMany(t => t.GetInterfaces().Where(i => i.Assembly == ServiceAssembly && !i.IsGenericType).Select(i => (i, t)))
                .GroupBy(p => p.i)
                .Where(g => g.Count() == 1)
                .Select(g => g.Single())
                .Where(p => p.t.GetConstructors().GroupBy(c => c.GetParameters().Length).OrderByDescending(g => g.Key).FirstOrDefault()?.Count() == 1);
            foreach (var (service, type) in implementations)
                container.RegisterType(type).As(service).PreserveExistingDefaults().InstancePerLifetimeScope();
            // The per-request caches that src/Tools/ServiceRegister.cs registers scoped (AddScoped<CacheReceiptRelatedData>()
            // ...), so that the services and processors of one request share what they load.
            var scopedCaches = new[]
            {
                "CacheWaveTemplateData", "CacheOwnerInfo", "CacheLocInfo", "CacheRuleInfo", "CacheSysSetting", "CacheLocationData",
                "CacheLotData", "CacheParterData", "CacheShippingOrderRelatedData", "CacheReceiptInfo", "CacheDeviceInteractiveTaskData",
                "CacheReceiptRelatedData", "CacheInvCountRelatedData", "CacheWhKpiRuleRelatedData", "CacheGenerateTaskRuleData",
                "CacheDoubleExtensionPassageData", "CacheLoadOrderRelatedData", "CacheShippingContainerRelatedData", "CacheManagerEx",
                "CacheWaveTaskRelatedData", "CacheInvMoveRelatedData", "CacheSkuPieceLocOptimizeAdjRelatedData"
            };
            foreach (var type in ServiceAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && scopedCaches.Contains(t.Name)
                                                                       && t.GetConstructors().GroupBy(c => c.GetParameters().Length).OrderByDescending(g => g.Key).FirstOrDefault()?.Count() == 1))
                container.RegisterType(type).AsSelf().PreserveExistingDefaults().InstancePerLifetimeScope();
            // A class whose longest constructors tie (CacheLocationData(CrudRepositoryBase) and (IWmsWorkContext))
            // is built through the one that takes the work context.
            foreach (var type in ServiceAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.Name.Contains('<')))
            {
                var longest = type.GetConstructors().GroupBy(c => c.GetParameters().Length).OrderByDescending(g => g.Key).FirstOrDefault();
                var chosen = longest?.Count() > 1 ? longest.FirstOrDefault(c => c.GetParameters().Any(p => p.ParameterType == typeof(IWmsWorkContext))) : null;
                if (chosen != null)
                    container.RegisterType(type).AsSelf().UsingConstructor(chosen.GetParameters().Select(p => p.ParameterType).ToArray())
                        .PreserveExistingDefaults().InstancePerLifetimeScope();
            }
            // The raw SQL of each part for MySQL, by the database type's name as ServiceRegister.cs names them (and
            // unnamed, for a warehouse whose settings give no database type).
            var mySql = SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql;
            container.RegisterType<SCM.WMS7.Service.ExecuteSql.OutboundMySql>().As<SCM.WMS7.Service.IService.IOutboundSql>().Named<SCM.WMS7.Service.IService.IOutboundSql>(mySql).InstancePerLifetimeScope();
            container.RegisterType<SCM.WMS7.Service.ExecuteSql.InventoryMySql>().As<SCM.WMS7.Service.IService.IInventorySql>().Named<SCM.WMS7.Service.IService.IInventorySql>(mySql).InstancePerLifetimeScope();
            container.RegisterType<SCM.WMS7.Service.ExecuteSql.InboundMySql>().As<SCM.WMS7.Service.IService.IInboundSql>().Named<SCM.WMS7.Service.IService.IInboundSql>(mySql).InstancePerLifetimeScope();
            container.RegisterType<SCM.WMS7.Service.ExecuteSql.VasMySql>().As<SCM.WMS7.Service.IService.IVasSql>().Named<SCM.WMS7.Service.IService.IVasSql>(mySql).InstancePerLifetimeScope();
        }
    }
}
