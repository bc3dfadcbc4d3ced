/*
 * Registers the warehouse application's services with the dependency injection container so they
 * can be resolved by type. One method adds the work context, a single number-generation provider
 * that lives for the container's lifetime, and a long run of scoped services, each created at most
 * once per scope. Most services are registered under their concrete class. Near the end, three
 * implementations are added under one generate-service interface, and a few services are also
 * exposed through interfaces.
 */
using SCM.WMS7.DTO.Query;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WorkContexts.WmsWorkContexts;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.Service.Common.OrderInterception.Order;
using SCM.WMS7.Service.Common.OrderInterception.Sku;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.ShippingOrderExtraProcessor;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf;
using SCM.WMS7.Service.CustomsDeclaration.RALBENO;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.OperationLog.OperationMode;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.TaskPerformance;
using SCM.WMS7.Service.Common.QueryBySqlProcessor;
using SCM.WMS7.Service.Common.QueryBySqlProcessor.QueryBySqlData;
using SCM.WMS7.Service.Common.UserLoginConflictStrategy;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Implements IQuantumServiceRegister, whose ConfigureServices method receives the service
    /// collection to fill.
    /// </summary>
    public class ServiceRegister : IQuantumServiceRegister
    {
        /// <summary>
        /// Only the collection is used; the configuration and host environment are not read here,
        /// so every registration is the same in every environment.
        /// </summary>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            services.AddWmsWorkContext();
            // Singleton: one provider instance is shared by every scope, unlike the scoped
            // services below. It must not take a scoped service as a constructor dependency, or it
            // would keep the first scope's instance for the whole lifetime of the container.
            services.AddSingleton<NextNumGenProvide>();

            //InboundInfoService show receipt
            services.AddScoped<InboundInfoService>();
            // Scoped lifetime: within one scope, for example one web request, every resolution of
            // a type returns the same instance, so services in that scope share its state. A new
            // scope gets fresh instances.
            services.AddScoped<NextNumGenService>();
            services.AddScoped<BaseService>();
            services.AddScoped<InboundFunction>();
            services.AddScoped<InboundCommonMethod>();
            services.AddScoped<InvTransRecord>();
            services.AddScoped<ReceiptRelatedData>();
            services.AddScoped<ReceivingProcessor>();

            //OutboundInfoService
            services.AddScoped<OutboundInfoService>();
            services.AddScoped<ReviewService>();
            services.AddScoped<OutboundFunction>();
            services.AddScoped<OutboundCommonMethod>();

            //InvInfoService
            services.AddScoped<InvInfoService>();
            services.AddScoped<InvCommonMethod>();

            //OperationLog
            services.AddScoped<DefaultOperationProcessor>(); //系統自帶的欄位+系統默認值
            // Registered next to the operation processors under the operation log group; its
            // scoped lifetime ties its state to the current scope.
            services.AddScoped<CrudRepository>();
            services.AddScoped<UdfOperationProcessor>();

            //Billing
            services.AddScoped<BillingService>();
            services.AddScoped<ContainerService>();

            //BaseDataService
            services.AddScoped<BaseDataServiceEx>();
            services.AddScoped<SkuBarcodeService>();

            //業績統計
            services.AddScoped<UserPerformanceDataService>();

            //Area,Zone
            services.AddScoped<AreaService>();
            services.AddScoped<ZoneService>();
            services.AddScoped<SealService>();
            services.AddScoped<ItemMaterialService>();
            services.AddScoped<SkuVendorService>();
            services.AddScoped<LocationConvergeService>();
            services.AddScoped<GridPortRuleService>();

            //TradePartner Cache
            services.AddScoped<CacheTradePartner>();

            services.AddScoped<LpnewSerialService>();

            //UDF查表
            services.AddScoped<UdfMethod>();

            services.AddScoped<LocationService>();

            //单据通用 PDA/PC中各个操作的记录
            services.AddScoped<OperationCheckRuleService>();

            //库存序列号操作
            services.AddScoped<InvSerialService>();

            //應收
            services.AddScoped<ReceivableService>();
            services.AddScoped<PayableService>();

            //用户信息相关
            services.AddScoped<UserInfo>();
            services.AddScoped<BaseInfoService>();

            services.AddScoped<ReceiptService>();
            services.AddScoped<LabelService>();

            services.AddScoped<ReceiptOrderDetailService>();

            //报关数据
            services.AddScoped<GarbetroService>();
            //订单标签截取
            services.AddScoped<OutboundSkuInterception>();
            services.AddScoped<OutboundOrderInterception>();

            //catos分货
            services.AddScoped<DistributeService>();
            services.AddScoped<DistributeRuleService>();

            //移位入库
            services.AddScoped<InvMoveService>();
            // Registered by concrete type like the rest, so consumers ask for TableDataFactory and
            // QueryBySql directly rather than through an interface.
            services.AddScoped<TableDataFactory>(); //ui展示
            services.AddScoped<QueryBySql>();

            //组装
            services.AddScoped<AssemblyService>();
            services.AddScoped<VasOrderService>();
            //盘点接口
            services.AddScoped<InvCountService>();
            //移位出库
            services.AddScoped<InvTransferService>();
            services.AddScoped<InvOtransferService>();

            //LabelGenerateRule
            services.AddScoped<LabelGenerateRuleService>();
            //序列号管理-select样式
            services.AddScoped<InvSerialManagerService>();
            //序列号截取
            services.AddScoped<SerialInterceptService>();
            //捡货
            services.AddScoped<ShippingService>();
            //wave/Carton/GW
            services.AddScoped<WaveProcessor>();

            //报关数据录入
            services.AddScoped<JalvaviaService>();
            services.AddScoped<PELRIRELService>();

            //出库交货单接口
            services.AddScoped<FunctionStatusProxyService>();

            services.AddScoped<DisassemblyService>();

            services.AddScoped<SAPInvCompareService>();

            // The factory has the same scoped lifetime as the generators below, so it can receive
            // them from the same scope.
            services.AddScoped<IGenerateServiceFactory, GenerateServiceFactory>();
            // Three implementations share IGenerateService. Resolving
            // IEnumerable<IGenerateService> yields all three in registration order: assembly,
            // disassembly, then VAS order. Resolving a single IGenerateService yields only the
            // last one registered, LfVasOrderService.
            services.AddScoped<IGenerateService, LfAssemblyService>();
            services.AddScoped<IGenerateService, LfDisassemblyService>();
            services.AddScoped<IGenerateService, LfVasOrderService>();

            // The second type argument is the class constructed whenever the interface in the
            // first argument is requested.
            services.AddScoped<IAreaUseCartonSettingService, AreaUseCartonSettingService>();
            // InvOtransferService and InvTransferService are also registered by concrete type
            // above. These are separate registrations, so resolving the class and its interface in
            // one scope gives two distinct instances that do not share state.
            services.AddScoped<IIInvOtransferService, InvOtransferService>();
            services.AddScoped<IInvTransferService, InvTransferService>();
        }
    }
}
