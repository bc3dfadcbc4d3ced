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

        public static WebApplication CreateApp(string[] args)
        {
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
            });

            var app = builder.Build();
            var catalog = ServiceCatalog.FromContainer(app.Services.GetAutofacRoot(), ServiceAssembly);
            app.MapServiceApi(catalog);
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
                .AddScoped(typeof(SCM.WMS7.Service.Common.EFEx.ITemporaryInsertData<>), typeof(SCM.WMS7.Service.Common.EFEx.TemporaryInsertData<>));
            // The MySQL statements of the processors, by the warehouse's database type (ServiceRegister.cs, about line 679).
            container.AddScoped<SCM.WMS7.Service.IService.IOutboundSql, SCM.WMS7.Service.ExecuteSql.OutboundMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql)
                .AddScoped<SCM.WMS7.Service.IService.IInventorySql, SCM.WMS7.Service.ExecuteSql.InventoryMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql)
                .AddScoped<SCM.WMS7.Service.IService.IInboundSql, SCM.WMS7.Service.ExecuteSql.InboundMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql)
                .AddScoped<SCM.WMS7.Service.IService.IVasSql, SCM.WMS7.Service.ExecuteSql.VasMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql);
            // The operation log that the billing service writes (ServiceRegister.cs, about line 910).
            container.AddScoped<SCM.WMS7.Service.OperationLog.IOperationLogProcessor, SCM.WMS7.Service.OperationLog.OperationLogProcessor>();
            // The order interception of the outbound and otransfer processors (ServiceRegister.cs, about line 923).
            container.AddScoped<SCM.WMS7.Service.Common.OrderInterception.IOrderInterceptionManager, SCM.WMS7.Service.Common.OrderInterception.OrderInterceptionManager>()
                .AddScoped<SCM.WMS7.Service.Common.OrderInterception.Provide.IOutboundProcessDataProvide, SCM.WMS7.Service.Common.OrderInterception.Provide.OutboundDefaultProcessDataProvide>()
                .AddScoped<SCM.WMS7.Service.Common.OrderInterception.Provide.IInvOtransferProcessDataProvide, SCM.WMS7.Service.Common.OrderInterception.Provide.InvOtransferDefaultProcessDataProvide>();
        }

        /// <summary>
        /// Stop-gap until the first commit's registrations compile: every built service class and web API
        /// class (IDynamicWebApi), by itself and by the interfaces it implements, one instance per request.
        /// </summary>
        private static void RegisterBuiltServices(ContainerBuilder container)
        {
            var services = ServiceAssembly.GetTypes()
                .Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && !t.IsGenericTypeDefinition
                            && (t.Name.EndsWith("Service", StringComparison.Ordinal) || typeof(Panda.DynamicWebApi.IDynamicWebApi).IsAssignableFrom(t))
                            && t.GetInterfaces().Any(i => i.Assembly == ServiceAssembly));
            foreach (var type in services)
                container.RegisterType(type).AsSelf().AsImplementedInterfaces().InstancePerLifetimeScope();
        }
    }
}
