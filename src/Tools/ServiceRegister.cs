using FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension;
using FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy;
using FENLARIA.WMS7.Service.ThreeCarrierInterface;
using Autofac;
using Autofac.Extras.DynamicProxy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.Imp;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.Cache.SlottingRelatedData;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.FlagData;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Idempotent;
using SCM.WMS7.Service.Common.Interception.AOP;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Provide;
using SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor;
using SCM.WMS7.Service.Common.WaveGenerateProcessData;
using SCM.WMS7.Service.Outbound.LoadOrder.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder;
using SCM.WMS7.Service.Common.Processor.SlottingAdjFlowProcessor;
using SCM.WMS7.Service.Common.Processor.UserOperationAction;
using SCM.WMS7.Service.Common.Processor.Validation;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingDataProvide;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingMatch;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity;
using SCM.WMS7.Service.Common.RuleProvide;
using SCM.WMS7.Service.Common.Timeliness;
using SCM.WMS7.Service.Common.Workbench;
using SCM.WMS7.Service.Common.Workbench.Assign;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Module = SCM.WMS7.DTO.Enum.Module;
using SCM.WMS7.Service.Inv.InvProvide;
using SCM.WMS7.Service.Inv.ReplenishmentTemplate;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.Common.InvCount;
using SCM.WMS7.Service.Common.Period;
using System;
using System.Linq;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common.ReceivingStrategy;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Common.Subscriber;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.OperationLog.CreateOperation;
using SCM.WMS7.Service.Common.Subscriber.OrderChange;
using SCM.WMS7.Service.Common.NextNumGen;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.LoadOrder;
using SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder;
using SCM.WMS7.Service.Outbound.Review;
using SCM.WMS7.Service.Outbound.SortingWorkBench;
using SCM.WMS7.Service.VAS.OrderStockupProcessor;
using SCM.WMS7.Service.VAS.DisassemblyOrder;
using SCM.WMS7.Service.AssemblyAndDisassemblyOrder;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.ThreeCarrierInterface;
using VasOrderAllocateResult = SCM.WMS7.Service.VAS.VasOrder.Processor.AllocateProcessor.VasOrderProcessResult;
using AssmblyProcessResult = SCM.WMS7.Service.Common.Processor.AssemblyProcessor.AllocateProcessor.AssmblyProcessResult;
using DisassmblyProcessResult = SCM.WMS7.Service.VAS.DisassemblyOrder.Processor.AllocateProcessor.DisassmblyProcessResult;
using MODEL = SCM.WMS7.Model.Models;
using SCM.WMS7.Service.WES.LpnReturnLoc;
using SCM.WMS7.Service.Common.DistributeSort;
using SCM.WMS7.Service.Common.StandardOperatingTime;
using SCM.WMS7.Service.Common.GridPortAssign.Dimension;
using SCM.WMS7.Service.Common.LocConvergeAssign.Dimension;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor.ConstraintMatch;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.QueryData;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.DataSource;
using SCM.WMS7.Service.Common.QtyKindLimit;
using SCM.WMS7.Service.Inbound.InBoundData;
using SCM.WMS7.Service.Inv.Replenishment;
using SCM.WMS7.Service.Inv.ReplenishmentData;
using SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.Service.Outbound.LoadOrder.Processor.LoadOrderNew;
using SCM.WMS7.Service.QuickSearch.BusinessData.UserOperationSetting;
using SCM.WMS7.Service.QuickSearch.Menu;
using SCM.WMS7.Service.QuickSearch.Menu.Strategy;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Setting.CustomDataSource;
using SCM.WMS7.Service.Setting.DataInsulate;
using SCM.WMS7.Service.Setting.DestinationLocRule;
using SCM.WMS7.Service.Setting.ConsumablesMatchRule;
using SCM.WMS7.Service.Setting.ExitAssignRule;
using SCM.WMS7.Service.Common.ExtendThirdParty;
using SCM.WMS7.Service.Common.ConstraintMatch;
using SCM.WMS7.Service.Inv.RowButton;
using SCM.WMS7.Service.Inv.RowButton.RowButtonProvide;
using SCM.WMS7.Service.Inv.RowButton.RowButtonProvide.DataProcessor;
using SCM.WMS7.Service.Setting.RotationRule;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.Common.Processor.PalletizedRule;
using SCM.WMS7.Service.Common.GridPortOrder;
using SCM.WMS7.Service.Inv.StockUpInv;
using SCM.WMS7.Service.Outbound.LoadOrder.Track;
using SCM.WMS7.Service.Common.GridPortAssign;
using SCM.WMS7.Service.Common.GridPortAssign.Strategy;
using SCM.WMS7.Service.Inv.AllocationInvProvide.CacheData;
using SCM.WMS7.Service.Copy.ExtendConversionField;
using SCM.WMS7.Service.VAS.Warehouse;
using SCM.WMS7.Service.Common.ConvergenceDistribute;
using SCM.WMS7.Service.ExtendThirdPartyValidation;
using SCM.WMS7.Service.TaskPerformance;
using SCM.WMS7.Service.LargeLanguageModel;
using SCM.WMS7.Service.Outbound.AllocateNew.DataProvide;
using SCM.WMS7.Service.SkuManage.DataReplace;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate;
using SCM.WMS7.Service.Common.CalculateOperator;
using SCM.WMS7.Service.Common.Processor.WaveTemplateFunction;
using SCM.WMS7.Service.SkuManage.SkuRuleProvide;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.AnalysisOptimize.ABCKPI;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning;
using SCM.WMS7.Service.Common.LocConvergeAssign;
using SCM.WMS7.Service.Common.LocConvergeAssign.Strategy;
using SCM.WMS7.Service.Common.Workbench.Assign.StrategyFacade;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataMapping;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;
using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;
using SCM.WMS7.Service.Common.Attachment.Convert;
using SCM.WMS7.Service.Inv.Simulate;
using SCM.WMS7.Service.QuickSearch.Menu.ResultHandling;
using SCM.WMS7.Service.Common.PutawayStrategy;
using SCM.WMS7.Service.Common.PutawayLocGroup;
using SCM.WMS7.Service.Common.AllocateLocGroup;
using SCM.WMS7.Service.Common.PutawayResets;
using SCM.WMS7.Service.Common.SuggestLoc;
using SCM.WMS7.Service.Common.SuggestLocProcessor;
using SCM.WMS7.Service.Common.MoveDetailGenerateSuggestLoc;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.Service.Common.TaskAssign.Mode;
using SCM.WMS7.Service.Common.TaskAssign.Privide;
using SCM.WMS7.Service.Inv.InvCheck;
using SCM.WMS7.Service.Inv.AllocationInvProvide.CacheData.ProductionMaterialData;
using SCM.WMS7.Service.Inv.TempUsed;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateResult;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore.CalculateDeductionScore;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.MatchTimelinessDetail;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Result;
using SCM.WMS7.Service.Common.UserPerformance;
using SCM.WMS7.Service.Copy;
using SCM.WMS7.Service.Component;
using SCM.WMS7.Service.Component.Repository;
using SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity;
using SCM.WMS7.Service.Outbound.WavePickTaskNew;
using SCM.WMS7.Service.Outbound.Allocate;
using SCM.WMS7.Service.Common.BusinessFunctionData;
using SCM.WMS7.Service.Outbound.AllocateNew.DataProvide.Common;
using SCM.WMS7.Service.Outbound.ExtendPutaway;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Service.OrderChange;
using SCM.Configration.Service.Job;
using SCM.WMS7.Service.Timer;
using SCM.WMS7.Service.DataProcessing.ProcessingNextNumberGen;
using SCM.WMS7.Service.Outbound.Allocate.AdditionData;
using SCM.WMS7.Service.Outbound.Replenishment;
using SCM.WMS7.Service.Common.ConstraintMatch.MatchLpnProduce;
using SCM.WMS7.Service.AnalysisOptimize.ABCKPI.ABCRule;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common.Processor.Distribute;
using SCM.WMS7.Service.Inv.InvProvide.DistributeInvProvide;
using SCM.WMS7.Service.Setting.BarcodeRule.ContainerIdBarcode;
using SCM.WMS7.Service.Common.ConstraintMatch.MatchLpnPallet;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.TaskDispatchStrategy;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.TaskDispatchStrategy.Provider;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.PushTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.AdditionProcessor.LpnProcessor;
using SCM.WMS7.Service.Common.Attachment;
using SCM.WMS7.Service.Admin.BoardSetting;
using SCM.WMS7.Service.Admin.PersonManage;
using SCM.WMS7.Service.AnalysisOptimize.PutawayOptimize;
using SCM.WMS7.Service.AnalysisOptimize.ReplenishmentOptimize;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj.SkuPieceLocOptimizeAdjFlowProcessor;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj.SkuPieceLocOptimizeAdjFlowProcessor.Provide;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Provider;
using SCM.WMS7.Service.AnalysisOptimize.SlottingAdj;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// 服务容器配置类
    /// </summary>
    public partial class ServiceRegister : IQuantumAdvancedServcieRegister
    {
        /// <summary>
        /// Called once while the container is built. Every component is registered here, and almost
        /// all of them are per lifetime scope, so one request sees one shared instance of each.
        /// Registrations given a string argument become Autofac named services. Those are fetched
        /// with ResolveNamed using a key built the same way, and the string comparison is exact and
        /// case-sensitive.
        /// </summary>
        public void ConfigureContainer(ContainerBuilder services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            // The database context, unit of work and repositories are all per scope. Everything
            // resolved in one request shares one context and one transaction boundary.
            services
                .AddScoped(typeof(IDbContextFactory), typeof(Common.DbContextFactory.WMSPublicDbContextFactory))
                .AddScoped(typeof(ISwitchDbContextFactory), typeof(WMSSwitchDbContextFactory))
                .AddScoped<MODEL.scmwmsContext>()
                .AddScoped<UnitOfWorkWrap<MODEL.scmwmsContext>>()
                .AddScoped<SCM.RoleManage.DTO.WHConfigQueryDTO>()
                .AddScoped<MODEL.wh_config>()
                .AddScoped(typeof(UnitOfWork<MODEL.scmwmsContext>))
                .AddScoped(typeof(CrudRepository<>))
                .AddScoped(typeof(CrudRepositoryBase))
                .AddScoped(typeof(WMSCrudRepository))
                .AddScoped(typeof(WMSUnitOfWork))
                .AddScoped(typeof(ITemporaryInsertData<>), typeof(TemporaryInsertData<>))
                ;

            services.AddScoped<IBaseInfoService, BaseInfoService>();
            services.AddScoped<IOutboundInfoService, InvInfoService>();
            services.AddScoped<IInboundInfoService, InboundInfoService>();
            // Open generic base data service, resolved per entity type.
            services.AddScoped(typeof(IBaseDataService<>), typeof(BaseDataService<>));
            services.AddScoped(typeof(IBaseDataServiceEx), typeof(BaseDataServiceEx));
            services.AddScoped<IOwnerService, OwnerService>();
            services.AddScoped<IVendorService, VendorService>();
            services.AddScoped<ICarrierService, CarrierService>();
            services.AddScoped<ICustomersService, CustomersService>();
            services.AddScoped<ICustomerContainerService, CustomerContainerService>();
            services.AddScoped<ICommonService, CommonService>();
            services.AddScoped<IShippingService, ShippingService>();
            services.AddScoped<IReceiptService, ReceiptService>();
            services.AddScoped<ISkuStoreService, SkuStoreService>();
            services.AddScoped<ISkuService, SkuService>();
            services.AddScoped<ISkuVendorService, SkuVendorService>();
            services.AddScoped<IUomService, UomService>();
            services.AddScoped<IPackService, PackService>();
            services.AddScoped<ILotTemplateService, LotTemplateService>();
            services.AddScoped<ISkuClassService, SkuClassService>();
            services.AddScoped<ICartonService, CartonService>();
            services.AddScoped<IBomService, BomService>();
            services.AddScoped<IPrintLableService, PrintLableService>();
            services.AddScoped<ISysCodeService, SysCodeService>();
            services.AddScoped<ISysSettingService, SysSettingService>();
            services.AddScoped<IConstraintService, ConstraintService>();
            services.AddScoped<IImportSettingService, ImportSettingService>();
            services.AddScoped<ILotAttributeCodeService, LotAttributeCodeService>();
            services.AddScoped<INextNumberGenService, NextNumberGenService>();
            services.AddScoped<IPalletizedRuleService, PalletizedRuleService>();
            services.AddScoped<IPreallocateRuleService, PreallocateRuleService>();
            services.AddScoped<IPutawayRuleService, PutawayRuleService>();
            services.AddScoped<IPutawayStrategyService, PutawayStrategyService>();
            services.AddScoped<IQcRuleService, QcRuleService>();
            services.AddScoped<IOperationCheckRuleService, OperationCheckRuleService>();
            services.AddScoped<ITallyRuleService, TallyRuleService>();
            services.AddScoped<IRotationRuleService, RotationRuleService>();
            services.AddScoped<IValidationInRuleService, ValidationInRuleService>();
            services.AddScoped<IAllocateRuleService, AllocateRuleService>();
            services.AddScoped<IRelaySelectionService, RelaySelectionService>();
            services.AddScoped<IShippingOperationService, ShippingOperationService>();
            services.AddScoped<ILabelPrintingSettingsService, LabelPrintingSettingsService>();
            services.AddScoped<IDecomposingInRuleService, DecomposingInRuleService>();
            services.AddScoped<IDistributeRuleService, DistributeRulesService>();
            services.AddScoped<IInvCountDiffRuleService, InvCountDiffRuleService>();
            services.AddScoped<IInvCountRuleService, InvCountRuleService>();
            services.AddScoped<IMergeRuleService, MergeRuleService>();
            services.AddScoped<ISerialRuleService, SerialRuleService>();
            services.AddScoped<IStockupRuleService, StockupRuleService>();
            services.AddScoped<IValidationOtRuleService, ValidationOtRuleService>();
            services.AddScoped<IContainerService, ContainerService>();
            services.AddScoped<IAreaContainerService, AreaContainerService>();
            services.AddScoped<IWavePickTaskService, WavePickTaskService>();
            services.AddScoped<IEquipmentGpsService, EquipmentGpsService>();
            services.AddScoped<IStatementReceiptService, StatementReceiptService>();
            services.AddScoped<IReceiveStatementService, ReceiveStatementService>();
            services.AddScoped<IStatementPaymentService, StatementPaymentService>();
            services.AddScoped<IPaymentStatementService, PaymentStatementService>();
            services.AddScoped<IShippingPickService, ShippingPickService>();
            services.AddScoped<IAssemblyService, AssemblyService>();
            services.AddScoped<IProductLineServiceService, ProductLineService>();
            services.AddScoped<IDisassemblyService, DisassemblyService>();
            services.AddScoped<IShippingContainerService, ShippingContainerService>();
            services.AddScoped<IShippingContainerServiceNew, ShippingContainerServiceNew>();
            services.AddScoped<ILoadOrderService, LoadOrderService>();
            services.AddScoped<IHandoverOrderService, HandoverOrderService>();
            services.AddScoped<IHandLabelOrderService, HandLabelOrderService>();
            services.AddScoped<IWaveStockupService, WaveStockupService>();
            services.AddScoped<IShippingPackingService, ShippingPackingService>();
#if CANNOT_COMPILE // no class implements IWaveLpnPlanDetailService
            services.AddScoped<IWaveLpnPlanDetailService, WaveLpnPlanDetailService>();
#endif
            services.AddScoped<IWavePalletEstimationService, WavePalletEstimationService>();
            services.AddScoped<IShippingWaveService, ShippingWaveService>();
            services.AddScoped<IInvService, InvService>();
            services.AddScoped<ISkuPackService, SkuPackService>();
            services.AddScoped<ISkuReplaceService, SkuReplaceService>();
            services.AddScoped<IInvArrangeService, InvArrangeService>();
            services.AddScoped<ILocationService, LocationService>();
            services.AddScoped<IZoneService, ZoneService>();
            services.AddScoped<IPassageService, PassageService>();
            services.AddScoped<ILocationTemplateService, LocationTemplateService>();
            services.AddScoped<ILocationPickRouteService, LocationPickRouteService>();
            services.AddScoped<IAreaService, AreaService>();
            services.AddScoped<IMaterialsCarPositioningService, MaterialsCarPositioningService>();
            services.AddScoped<ISkuBarcodeService, SkuBarcodeService>();
            services.AddScoped<IBillingEntityService, BillingEntityService>();
            services.AddScoped<IBarcodeRuleService, BarcodeRuleService>();
            services.AddScoped<ILongBarcodeRuleService, LongBarcodeRuleService>();
            services.AddScoped<IUserPerformanceDataService, UserPerformanceDataService>();
            services.AddScoped<ITaskAssignRuleService, TaskAssignRuleService>();
            services.AddScoped<IUserLisenseService, UserLisenseService>();
            services.AddScoped<IRoadOrderManageService, RoadOrderManageService>();
            services.AddScoped<IInvLpnDetailService, InvLpnDetailService>();
            services.AddScoped<ISkuReplenishmentService, SkuReplenishmentService>();
            services.AddScoped<IReceivableService, ReceivableService>();
            services.AddScoped<IBillingRateService, BillingRateService>();
            // Registered only as the concrete class, with no interface.
            services.AddScoped<InvDistributeService>();
            services.AddScoped<IIInvOtransferService, InvOtransferService>();
            services.AddScoped<IPutawayService, PutawayService>();
            services.AddScoped<IItemMaterialService, ItemMaterialService>();
            services.AddScoped<IPayableService, PayableService>();
            // Registered as itself, so consumers depend on the concrete InvFunction.
            services.AddScoped<Inv.InvFunction, Inv.InvFunction>();
            services.AddScoped<IInvHoldService, InvHoldService>();
            services.AddScoped<Common.Processor.Outbound.IOutboundDetailSplit, Common.Processor.Outbound.OutboundDetailSplit>();
            services.AddScoped<IInvTransferService, InvTransferService>();
            // Label print sources are chosen by name from ResolveName. An unknown name has no
            // registration and fails to resolve.
            services.AddScoped<IPrintLableSource, PrintDHLLableSource>(SCM.WMS7.Service.Common.ResolveName.PrintLableSource_DHLGermany);
            services.AddScoped<IPrintLableSource, PrintOhterLableSource>(SCM.WMS7.Service.Common.ResolveName.PrintLableSource_OTHER);
            services.AddScoped<ISamplingContainerService, Review.SamplingContainerService>();
            services.AddScoped<ISamplingContainerTaskService, Review.SamplingContainerTaskService>();
            services.AddScoped<ISamplingRatioService, Review.SamplingRatioService>();
            // Concrete processors resolved by class, each shared within the request.
            services.AddScoped<Common.Processor.AllocationProcessor>();
            services.AddScoped<Common.Processor.PickProcessor>();
            services.AddScoped<Common.Processor.ShippingProcessor>();
            services.AddScoped<Common.Processor.StockupProcessor>();
            services.AddScoped<NextNumGenProvide>();
            // Receiving and distribute are mapped to their Retry implementations, so every
            // consumer of these interfaces gets the retrying variant.
            services.AddScoped<IReceivingProcessor, RetryReceivingProcessor>();
            services.AddScoped<IDistributeProcess, RetryDistributeProcess>();
            services.AddScoped<Common.Processor.IWavePickProcess, Common.Processor.WavePickProcess>();
            services.AddScoped<IMultiDistributeProcess, MultiDistributeProcess>();
            services.AddScoped<IFunctionStatusProxyService, FunctionStatusProxyService>();
            services.AddScoped<Common.Processor.CustomizedProcessor.ICustomizedProcessorFactory, Common.Processor.CustomizedProcessor.FunctionCustomizedProcessorFactory>();
            services.AddScoped<IMaintenanceOrderService, MaintenanceOrderService>();
            services.AddScoped<IMaintenancePlanService, MaintenancePlanService>();
            services.AddScoped<ISkuMaintenanceService, SkuMaintenanceService>();
            services.AddScoped<IVasOrderService, VasOrderService>();
            services.AddScoped<IProduceScrapService, ProduceScrapService>();
            services.AddScoped<IReplenishmentTaskService, ReplenishmentTaskService>();
            services.AddScoped<IManufactureRequiredService, ManufactureRequiredService>();
            services.AddScoped<IManufacturePlanService, ManufacturePlanService>();
            services.AddScoped<IVManufactureRequiredPlanService, VManufactureRequiredPlanService>();
            services.AddScoped<IEBookService, EBookService>();
            services.AddScoped<IDataDefaultRuleService, DataDefaultRuleService>();
            services.AddScoped<ITemperatureAcqService, TemperatureAcqService>();
            services.AddScoped<IInvMoveService, InvMoveService>();
            services.AddScoped<IGarbetroService, GarbetroService>();
            services.AddScoped<IGridPortService, GridPortService>();
            services.AddScoped<IContainerSettingsService, ContainerSettingsService>();
            services.AddScoped<IAssetsManagerService, AssetsManagerService>();
            services.AddScoped<ISorterRuleService, SorterRuleService>();
            services.AddScoped<IShippingSerialDetailHistoryService, ShippingSerialDetailHistoryService>();
            services.AddScoped<IReplenishmentTemplate, ReplenishmentTemplateService>();
            services.AddScoped<IInvCountService, InvCountService>();
            services.AddScoped<IVasChargeService, VasChargeService>();
            services.AddScoped<IInvSerialManagerService, InvSerialManagerService>();
            services.AddScoped<ISerialInterceptService, SerialInterceptService>();
            services.AddScoped<IYLLYService, SOLTETORService>();
            services.AddScoped<IYLYNService, DALBEDEXService>();
            services.AddScoped<IPRIRORIOService, PRIRORIOService>();
            services.AddScoped<IADService, ADService>();
            services.AddScoped<ICBDService, SYVITIXService>();
            services.AddScoped<ICYTJFService, PELRIRELService>();
            services.AddScoped<ITorbezaService, TorbezaService>();
            services.AddScoped<ISonyService, SonyService>();
            services.AddScoped<ISkuPropertyRelationService, SkuPropertyRelationService>();
            services.AddScoped<ILabelGenerateRuleService, LabelGenerateRuleService>();
            services.AddScoped<ILabelService, LabelService>();
            services.AddScoped<ICarrierInterfaceService, CarrierInterfaceService>();
            services.AddScoped<IService.CustomsDeclaration.IBrirarioService, BrirarioService>();
            services.AddScoped<Common.Processor.ReviewProcessor>();
            services.AddScoped<IReviewPackingRuleService, ReviewPackingRuleService>();
            services.AddScoped<IPutawayStrategySortService, PutawayStrategySortService>();
            services.AddScoped<IPutawayRuleSortService, PutawayRuleSortService>();
            services.AddScoped<ILabourTaskService, LabourTaskService>();
            services.AddScoped<ITaskControlService, TaskControlService>();
            services.AddScoped<IReplacementOrderService, Replacement.ReplacementOrderService>();
            services.AddScoped<IReplacementOrderDetailService, Replacement.ReplacementOrderDetailService>();
            services.AddScoped<IWhConfigService, WhConfig.WhConfigService>();
            services.AddScoped<IWSService, WSService>();
            services.AddScoped<IPersonnelManageService, PersonnelManageService>();
            services.AddScoped<IMetroService, MetroService>();
            services.AddScoped<IEvtatroService, EvtatroService>();
            services.AddScoped<IMLILYService, MIVETROService>();
            services.AddScoped<IInvAdjService, InvAdjService>();
            services.AddScoped<ILFService, LFService>();
            services.AddScoped<IGroupSupportRuleService, GroupSupportRuleService>();
            services.AddScoped<ISkuContainerRuleService, SkuContainerRuleService>();
            services.AddScoped<IShippingGroupSupportService, ShippingGroupSupportService>();
            services.AddScoped<IReviewService, ReviewService>();

            //三方承接
            services.AddScoped<SCM.WMS7.Service.VAS.DriveInLocMethod.Class.Assembly>();
            services.AddScoped<SCM.WMS7.Service.VAS.DriveInLocMethod.Class.Disassembly>();
            services.AddScoped<SCM.WMS7.Service.VAS.DriveInLocMethod.Class.VasOrder>();
            services.AddScoped<SCM.WMS7.Service.VAS.DriveInLocMethod.Class.Shipping>();

            services.AddScoped<IReceiptSerialDetailHistoryService, ReceiptSerialDetailHistoryService>();
            services.AddScoped<IMelveTiaService, MelveTiaService>();
            services.AddScoped<IxrolixService>();
            services.AddScoped<IVersionService, Version.VersionService>();
            services.AddScoped<IMaintenanceTrackingService, MaintenanceTrackingService>();
            services.AddScoped<IMaintenanceTrackingOrderService, MaintenanceTrackingOrderService>();
            services.AddScoped<PalletizedService>();
            services.AddScoped<IPrintService, PrintService>();
            services.AddScoped<ITBraritoService, TBraritoService>();
            services.AddScoped<ILocationConvergeService, LocationConvergeService>();
            services.AddScoped<IThreeCarrierInterfaceService, ThreeCarrierInterfaceService>();
            services.AddScoped<ICylaTroService, CylaTroService>();
            services.AddScoped<IArrivalService, ArrivalService>();
            services.AddScoped<ISonySIHService, SonySIHService>();
            services.AddScoped<IZGWLService, OBTADEXService>();
            services.AddScoped<IShippingHistoryService, ShippingHistoryService>();
            services.AddScoped<IShippingSignService, ShippingSignService>();
            services.AddScoped<ILpnService, LpnService>();
            services.AddScoped<ILpnDetailService, LpnDetailService>();
            services.AddScoped<IJalvaviaService, JalvaviaService>();
            services.AddScoped<IMitanoService, MitanoService>();
            services.AddScoped<IService.CustomsDeclaration.IElroRenService, ElroRenService>();
            services.AddScoped<IService.CustomsDeclaration.IDraraViaService, DraraViaService>();
            services.AddScoped<IABCRuleService, ABCRuleService>();
            services.AddScoped<IABCAnalysisService, Inv.ABCAnalysisService>();
            // Several unnamed implementations of one interface. Resolving IEnumerable yields all
            // of them in registration order, while a single resolve yields the last registered.
            services.AddScoped<IService.ABCAnalysisService.IABCAnalysisAnalysisService, Inv.ABCAnalysisProvide.AnlysisByRotationService>();
            services.AddScoped<IService.ABCAnalysisService.IABCAnalysisAnalysisService, Inv.ABCAnalysisProvide.AnlysisBySkuPriceService>();
            // Both general-detail providers are returned together when the collection is resolved.
            services.AddScoped<IService.ABCAnalysisService.IABCAnalysisGeneralDetailService, Inv.ABCAnalysisProvide.GeneralDetailByShippingInfoService>();
            services.AddScoped<IService.ABCAnalysisService.IABCAnalysisGeneralDetailService, Inv.ABCAnalysisProvide.GeneralDetailByInvService>();
            // Both execute services are registered. A single resolve returns
            // ExecuteUpdateABCValueService, the last one.
            services.AddScoped<IService.ABCAnalysisService.IABCAnalysisExecuteService, Inv.ABCAnalysisProvide.ExecuteUpdateABCService>();
            services.AddScoped<IService.ABCAnalysisService.IABCAnalysisExecuteService, Inv.ABCAnalysisProvide.ExecuteUpdateABCValueService>();
            services.AddScoped<ISkuMutexRuleService, SkuMutexRuleService>();
            services.AddScoped<IService.CustomsDeclaration.IJalvovikService, JalvovikService>();
            services.AddScoped<IInvTransService, InvTransService>();
            services.AddScoped<IShippingOrderService, ShippingOrderService>();
            services.AddScoped<IShippingContainerTypeService, ShippingContainerTypeService>();
            services.AddScoped<IService.CustomsDeclaration.ITelvovikService, TelvovikService>();
            services.AddScoped<ILpnLocUsedService, LpnLocUsedService>();
            services.AddScoped<IBideService, BideService>();
            services.AddScoped<IPelvelioService, PelvelioService>();
            services.AddScoped<IService.ITallyWorkOrderService.ITallyWorkPackingPlanService, TallyWorkOrderService.TallyWorkPackingPlanService>();
            services.AddScoped<SCM.WMS7.DTO.Setup.ICreateTableService, SCM.WMS7.DTO.Setup.CreateTableService>();
            services.AddScoped<IService.ITallyWorkOrderService.ITallyWorkPackingPlanDetailService, TallyWorkOrderService.TallyWorkPackingPlanDetailService>();
            services.AddScoped<IZaldafenService, ZaldafenService>();
            services.AddScoped<Common.Processor.OrderProcessor.IOneClickShippingProcess, Common.Processor.OrderProcessor.OneClickShippingProcess>();
            services.AddScoped<IWaveTemplateProcessService, WaveTemplateProcessService>();
            services.AddScoped<IGridPortRuleService, GridPortRuleService>();
            services.AddScoped<ILocationConvergeRuleService, LocationConvergeRuleService>();
            services.AddScoped<ITaskAssignRuleSettingService, TaskAssignRuleSettingService>();
            services.AddScoped<IRelayRuleSetService, RelayRuleSetService>();
            services.AddScoped<IWaveService, Outbound.WaveService>();
            services.AddScoped<IZoneProcessService, ZoneProcessService>();
            services.AddScoped<IPrilalixService, PrilalixService>();
            services.AddScoped<IAbnormalWorkOrderService, AbnormalWorkOrderService>();
            services.AddScoped<IService.CustomsDeclaration.IYLYNQualityService, DALBEDEXQualityService>();
            services.AddScoped<IService.CustomsDeclaration.ITTTransferOrderService, TTTransferOrderService>();
            services.AddScoped<IService.CustomsDeclaration.IYLLYQualityService, SOLTETORQualityService>();
            services.AddScoped<ITaskContainerRuleService, TaskContainerRuleService>();
            services.AddScoped<ISealService, SealService>();
            services.AddScoped<IExitAssignRuleService, ExitAssignRuleService>();
            services.AddScoped<ILpnBomService, LpnBomService>();
            services.AddScoped<IAreaProcessServicecs, AreaProcessServicecs>();
            services.AddScoped<IGarrinoService, GarrinoService>();
            services.AddScoped<IService.CustomsDeclaration.IMivirioService, MivirioService>();
            services.AddScoped<IService.CustomsDeclaration.ILpnewSerialService, LpnewSerialService>();
            services.AddScoped<IReceiptLocAppointmentService, ReceiptLocAppointmentService>();
            services.AddScoped<IEquipmentManagementService, EquipmentManagementService>();
            services.AddScoped<IDorvoviaService, DorvoviaService>();
            services.AddScoped<ISolvetraService, SolvetraService>();
            services.AddScoped<ITerminalOperateService, TerminalOperateService>();
            services.AddScoped<IStandardOperatingTimeService, Convention.StandardOperatingTimeService>();
            services.AddScoped<IMultipointCarryRuleService, MultipointCarryRuleService>();
            services.AddScoped<IWorkstationAssignmentRuleService, WorkstationAssignmentRuleService>();
            services.AddScoped<IInvRandomCountRuleService, InvRandomCountRuleService>();
            services.AddScoped<IMivirioService, MivirioService>();
            services.AddScoped<ISAPInvCompareService, CustomsDeclaration.RALBENO.SAPInvCompareService>();
            services.AddScoped<ILabelManageService, LabelManageService>();
            services.AddScoped<IService.CustomsDeclaration.IZaltezaService, ZaltezaService>();
            services.AddScoped<IService.CustomsDeclaration.ILocLotPackageNumberAppService, LocLotPackageNumberAppService>();
            //添加库存历史记录服务
            services.AddScoped<IInventoryHistoryService, InventoryHistoryServiceNew>();

            #region 缓存startup加入
            //CacheWaveTemplateData
            services.AddScoped<CacheWaveTemplateData>();
            // Owner and location info caches are scoped concrete types, shared by all consumers in
            // a request.
            services.AddScoped<Common.CacheOwnerInfo>();
            services.AddScoped<Common.CacheLocInfo>();
            //按规则缓存
            services.AddScoped<CacheRuleInfo>();
            //系统配置缓存
            services.AddScoped<CacheSysSetting>();
            //库位缓存
            services.AddScoped<CacheLocationData>();
            //批次属性
            services.AddScoped<CacheLotData>();
            //客户商家缓存
            services.AddScoped<CacheParterData>();
            //CacheShippingOrderRelatedData
            services.AddScoped<CacheShippingOrderRelatedData>();
            services.AddScoped<Common.CacheReceiptInfo>();
            //任务交互缓存数据
            services.AddScoped<CacheDeviceInteractiveTaskData>();
            //CacheReceiptRelatedData
            services.AddScoped<CacheReceiptRelatedData>();
            //CacheInvCountRelatedData
            services.AddScoped<CacheInvCountRelatedData>();
            //CacheWhKpiRuleRelatedData
            services.AddScoped<CacheWhKpiRuleRelatedData>();
            //CacheWhKpiRuleRelatedData
            services.AddScoped<IWhKpiRuleRelatedData, CacheWhKpiRuleRelatedData>();
            //CacheLocationAreaData
            services.AddScoped<ILocationAreaRelatedData, CacheLocationAreaData>();
            //CacheCartonRuleRelatedData
            services.AddScoped<ICacheCartonRuleRelatedData, CacheCartonRuleRelatedData>();
            //CacheTallyRuleRelatedData
            services.AddScoped<ICacheTallyRuleRelatedData, CacheTallyRuleRelatedData>();
            //CacheInvRandomCountRuleRelatedData
            services.AddScoped<ICacheInvRandomCountRuleRelatedData, CacheInvRandomCountRuleRelatedData>();
            //CacheShippingPackingRelatedData
            services.AddScoped<IShippingPackingRelatedData, CacheShippingPackingRelatedData>();
            //上架规则-目的库位缓存
            services.AddScoped<IPutawayConfigureRuleLocData, CachePutawayConfigureRuleLocData>();
            //SkuReplenishmentInvFactory
            services.AddScoped<ISkuReplenishmentDataFactory, SkuReplenishmentDataFactory>();
            //SkuReplenishmentInv缓存
            services.AddScoped<ISkuReplenishmentInvRelatedData, CacheSkuReplenishmentInvRelatedData>();
            //补货单缓存
            services.AddScoped<IReplenishmentRelatedData, CacheReplenishmentRelatedData>();
            //上架任务缓存
            services.AddScoped<IPutawayTaskDetailRelatedData, CachePutawayTaskDetailRelatedData>();
            //仓库库位缓存
            services.AddScoped<ILocInvRelatedData, CacheLocInvRelatedData>();
            services.AddScoped<ILocGroupRelatedData, CacheLocGroupRelatedData>();
            services.AddScoped<ILocInvMovingRelatedData, CacheLocInvMovingRelatedData>();
            services.AddScoped<ILocLatestRelatedData, LocLatestRelatedData>();
            // Transient, unlike its neighbours: each consumer gets its own PassageProvide, so no
            // state is shared between them.
            services.AddTransient<IPassageProvide, PassageProvide>();
            //补货数据加载器
            services.Register<IReplenishmentPreLoadProcessor>(ctx =>
            {
                // Registered with no lifetime, so this delegate runs on every resolve. It still
                // returns the scoped IReplenishmentRelatedData instance, so the loader and the
                // cache share state within a request. If the cache implementation stops
                // implementing IReplenishmentPreLoadProcessor, the "as" cast yields null and
                // Autofac throws when it is resolved.
                return ctx.Resolve<IReplenishmentRelatedData>() as IReplenishmentPreLoadProcessor;
            });
            //上架任务数据加载
            services.Register<IPutawayTaskDetailPreLoadProcessor>(ctx =>
            {
                // Same forwarding pattern: the preload processor is the scoped
                // IPutawayTaskDetailRelatedData object seen through a second interface. Data
                // preloaded through one interface is then visible through the other. A failed cast
                // gives null, which Autofac rejects on resolve.
                return ctx.Resolve<IPutawayTaskDetailRelatedData>() as IPutawayTaskDetailPreLoadProcessor;
            });
            services.Register<IShippingPackingFillData>(ctx =>
            {
                // Exposes the scoped shipping-packing cache under its fill interface, so filling
                // and reading work on the same instance. The registration is per scope as well, so
                // repeated resolves in one request give one object.
                return ctx.Resolve<IShippingPackingRelatedData>() as IShippingPackingFillData;
            }).As<IShippingPackingFillData>().InstancePerLifetimeScope();
            services.Register<ShippingWaveService>(ctx =>
            {
                // The concrete ShippingWaveService is taken from the IShippingWaveService
                // registration instead of being registered on its own. Code asking for the class
                // therefore gets the same scoped instance as code asking for the interface. The
                // cast returns null if the interface is ever mapped to another type.
                return ctx.Resolve<IShippingWaveService>() as ShippingWaveService;
            }).As<ShippingWaveService>().InstancePerLifetimeScope();
            services.Register<ILocationAreaFillData>(ctx =>
            {
                // Forwards ILocationAreaFillData to the scoped ILocationAreaRelatedData cache, so
                // area data filled in is what later readers see in the same request.
                return ctx.Resolve<ILocationAreaRelatedData>() as ILocationAreaFillData;
            }).As<ILocationAreaFillData>().InstancePerLifetimeScope();
            services.Register<ISkuReplenishmentFillData>(ctx =>
            {
                // Forwards ISkuReplenishmentFillData to the scoped SKU replenishment inventory
                // cache, so both interfaces share one instance per request.
                return ctx.Resolve<ISkuReplenishmentInvRelatedData>() as ISkuReplenishmentFillData;
            }).As<ISkuReplenishmentFillData>().InstancePerLifetimeScope();
            #endregion

            // Wave, task and device caches are scoped, so cached rows live only for one request
            // and are not seen by others.
            services.AddScoped<Outbound.Wave.IWaveRelatedData, CacheWaveRelatedData>();
            services.AddScoped<CacheGenerateTaskRuleData>();
            services.AddScoped<CacheDoubleExtensionPassageData>();
            services.AddScoped<ITaskAssignRuleData, TaskAssignRuleData>();
            services.AddScoped<IWaveTaskRelatedData, WaveTaskRelatedData>();
            services.AddScoped<ITaskRelatedData, CacheDeviceTaskRelatedData>();
            services.AddScoped<IDeviceTaskRuleRelatedData, CacheDeviceTaskRuleRelatedData>();
            services.AddScoped<IGridPortAssignProcess, GridPortAssignProcess>();
            services.AddScoped<IGridPortRuleData, GridPortRuleData>();
            services.AddScoped<IGridPortAssignDimensionFactory, GridPortAssignDimensionFactory>();
            // Dimension keys come from EnumExtensions.OrdinalCode on the enum member. Lookups must
            // derive the key through the same call, not a hand-written value.
            services.AddScoped<IGridPortAssignDimension, WaveGridPortAssignDimension>(EnumExtensions.OrdinalCode(GridPortAssignDimension.Wave));
            services.AddScoped<IGridPortAssignDimension, CustomerGridPortAssignDimension>(EnumExtensions.OrdinalCode(GridPortAssignDimension.Customer));
            services.AddScoped<IGridPortAssignDimension, OrderGridPortAssignDimension>(EnumExtensions.OrdinalCode(GridPortAssignDimension.Order));
            services.AddScoped<IGridPortAssignDimension, WaveTaskAreaGridPortAssignDimension>(EnumExtensions.OrdinalCode(GridPortAssignDimension.WaveTaskArea));
            services.AddScoped<IGridPortAssignStrategyFactory, GridPortAssignStrategyFactory>();
            services.AddScoped<ITaskDispatchRuleRelatedData, CacheTaskDispatchRuleRelatedData>();
            services.AddScoped<IAssemblyOrderRelatedData, AssemblyOrderRelatedData>();
            services.AddScoped<ICacheLpnDetailRelatedData, CacheLpnDetailRelatedData>();
            services.AddScoped<CacheLoadOrderRelatedData>();
            services.AddScoped<CacheShippingContainerRelatedData>();
            // Open generic grouping helper, scoped per closed type.
            services.AddScoped(typeof(GroupDataRelation<>));

            #region 订阅服务
            // Three topic subscribers share ISubscriberTopic. Consumers taking IEnumerable receive
            // all of them in this order.
            services.AddScoped<ISubscriber, OMSTransDataSubscriber>();
            services.AddScoped<ISubscriberTopic, DataFieldModifySubscriber>();
            services.AddScoped<ISubscriberTopic, SystemDataModifySubscriber>();
            services.AddScoped<ISubscriberTopic, BillingFieldModifySubscriber>();
            #endregion
            #region 策略器
            // The SQL dialect is chosen by name. The same MySql and Oracle names are reused for
            // the outbound, inventory, inbound and VAS SQL interfaces, so one dialect key selects
            // consistently across all four.
            services.AddScoped<IOutboundSql, SCM.WMS7.Service.ExecuteSql.OutboundMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql);
            services.AddScoped<IOutboundSql, SCM.WMS7.Service.ExecuteSql.OutboundOracle>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_Oracle);

            services.AddScoped<IInventorySql, SCM.WMS7.Service.ExecuteSql.InventoryMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql);
            services.AddScoped<IInventorySql, SCM.WMS7.Service.ExecuteSql.InventoryOracle>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_Oracle);

            services.AddScoped<IInboundSql, SCM.WMS7.Service.ExecuteSql.InboundMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql);
            services.AddScoped<IInboundSql, SCM.WMS7.Service.ExecuteSql.InboundOracle>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_Oracle);

            services.AddScoped<IVasSql, SCM.WMS7.Service.ExecuteSql.VasMySql>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_MySql);
            services.AddScoped<IVasSql, SCM.WMS7.Service.ExecuteSql.VasOracle>(SCM.WMS7.Service.Common.ResolveName.ExecuteSql_Oracle);
            #endregion

            // Named by the table name "wave_pick_task_detail". Callers resolve the uncompleted
            // processor by that exact string.
            services.AddScoped<Common.Processor.Replenishment.UncompletedProcessor, Common.Processor.Replenishment.WavePickTaskUncompletedProcessor>("wave_pick_task_detail");
            // CacheManagerEx is per lifetime scope, so its cache is discarded when the request
            // ends.
            services.RegisterType<CacheManagerEx>().InstancePerLifetimeScope();

            // Keys are built by CommonMethod.GenerateUniqueKey from module and action. The same
            // pairs are used for ITaskDataProcessor and ITaskLoc below, so a task resolves its
            // repository, processor and location helper with one key. Inbound plus "Putaway" is
            // such a pair.
            services.AddScoped<ITaskDataRepository, PutawayTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inbound.ToString(), "Putaway" }));
            services.AddScoped<ITaskDataRepository, ReplenishmentTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Replenishment.ToString(), "Create" }));
            services.AddScoped<ITaskDataRepository, StockupTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Stockup" }));
            services.AddScoped<ITaskDataRepository, OutboundAllocateTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Allocate" }));
            services.AddScoped<ITaskDataRepository, InvMoveAllocateTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.InvMove.ToString(), "Allocate" }));
            services.AddScoped<ITaskDataRepository, InvCountCReleasedTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inventory.ToString(), "CReleased" }));
            services.AddScoped<ITaskDataRepository, InvCountRCReleasedTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inventory.ToString(), "RCReleased" }));
            // DeviceTaskDetailData is registered under four keys. Each is a separate registration,
            // so each key yields its own scoped instance.
            services.AddScoped<ITaskDataRepository, DeviceTaskDetailData>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "ReturnLoc" }));
            services.AddScoped<ITaskDataRepository, DeviceTaskDetailData>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inventory.ToString(), "ReturnLoc" }));
            // The action part here comes from DeviceTaskType.GrayBoxLpnMove.Code(), not a literal.
            // The processor at the matching key must build it the same way.
            services.AddScoped<ITaskDataRepository, DeviceTaskDetailData>(CommonMethod.GenerateUniqueKey(new string[] { Module.InvMove.ToString(), DeviceTaskType.GrayBoxLpnMove.Code() }));
            // The key combines Module.VAS with the StockupPicked code and matches
            // SowingWallLightUpProcessor's key.
            services.AddScoped<ITaskDataRepository, DeviceTaskDetailData>(CommonMethod.GenerateUniqueKey(new string[] { Module.VAS.ToString(), DeviceTaskType.StockupPicked.Code() }));
            // Pick and Carry share one repository class under two keys. The matching processors
            // are both OutboundShippingProcessor.
            services.AddScoped<ITaskDataRepository, OutboundPickTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Pick" }));
            services.AddScoped<ITaskDataRepository, OutboundPickTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Carry" }));
            // DeviceTaskAppService launches the shipping order's stock-up, allocate and pick device tasks under Module.Stockup:
            // the shipping order's device task and its task data, as under Module.Outbound.
            services.AddScoped<ITaskDataRepository, StockupTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Stockup.ToString(), "Stockup" }));
            services.AddScoped<ITaskDataRepository, OutboundAllocateTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Stockup.ToString(), "Allocate" }));
            services.AddScoped<ITaskDataRepository, OutboundPickTaskDataRepository>(CommonMethod.GenerateUniqueKey(new string[] { Module.Stockup.ToString(), "Pick" }));
            // This key is a plain string not passed through GenerateUniqueKey, so callers must ask
            // for "SaveDeviceTask" literally.
            services.AddScoped<ITaskDataRepository, SaveTaskDataRepository>("SaveDeviceTask");
            services.AddScoped<Common.DeviceInteractiveTask.Repository.IDeviceInteractiveTaskRepository, Common.DeviceInteractiveTask.Repository.DeviceInteractiveTaskRepository>();

            //任务绑定
            services.AddScoped<ITaskDataProcessor, PutawayConfirmProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inbound.ToString(), "Putaway" }));
            services.AddScoped<ITaskDataProcessor, ReplenishmentConfirmProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Replenishment.ToString(), "Create" }));
            services.AddScoped<ITaskDataProcessor, OutboundStockupPickedProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Stockup" }));
            services.AddScoped<ITaskDataProcessor, OutboundPickedProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Allocate" }));
            services.AddScoped<ITaskDataProcessor, InvMoveConfirmProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.InvMove.ToString(), "Allocate" }));
            // CReleased and RCReleased both confirm through InvCountConfirmProcessor, each as its
            // own named registration.
            services.AddScoped<ITaskDataProcessor, InvCountConfirmProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inventory.ToString(), "CReleased" }));
            services.AddScoped<ITaskDataProcessor, InvCountConfirmProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inventory.ToString(), "RCReleased" }));
            services.AddScoped<ITaskDataProcessor, OutboundReturnLocProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "ReturnLoc" }));
            services.AddScoped<ITaskDataProcessor, InvCountReturnLocProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inventory.ToString(), "ReturnLoc" }));
            services.AddScoped<ITaskDataProcessor, GrayBoxLpnMoveProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.InvMove.ToString(), DeviceTaskType.GrayBoxLpnMove.Code() }));
            services.AddScoped<ITaskDataProcessor, OutboundShippingProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Pick" }));
            services.AddScoped<ITaskDataProcessor, OutboundShippingProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.Outbound.ToString(), "Carry" }));
            services.AddScoped<ITaskDataProcessor, SowingWallLightUpProcessor>(CommonMethod.GenerateUniqueKey(new string[] { Module.VAS.ToString(), DeviceTaskType.StockupPicked.Code() }));

            //设备交互任务
            services.AddScoped<DeviceInteractiveTaskBase, SowingWallDeviceInteractiveTask>((Module.SowingWall.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, SolnoRenPutawayDeviceInteractiveTask>((Module.Putaway.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, InvLocDeviceInteractiveTask>((Module.Location.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, InBoundDeviceInteractiveTask>((Module.Inbound.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, OutBoundDeviceInteractiveTask>((Module.Out.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, OutBoundDeviceInteractiveTask>((Module.Stockup.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, InvMoveDeviceInteractiveTask>((Module.InvMove.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, ShippingContainerDeviceInteractiveTask>((Module.ShippingContainer.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, InvCountDeviceInteractiveTask>((Module.InvCount.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, ReplenishmentDeviceInteractiveTask>((Module.Replenishment.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, LpnResetDeviceInteractiveTask>((Module.LpnReset.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, LpnDeviceInteractiveTask>((Module.Lpn.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, LpnMoveDeviceInteractiveTask>((Module.LPN.ToString()));
            services.AddScoped<DeviceInteractiveTaskBase, UdfDeviceInteractiveTask>((Module.Udf.ToString()));

            //============ 服务商
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_KOP>("KOP");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_DouYin>("DouYin");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_YD>("yunda");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_JD>("JD");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_CaiNiaoNew>("CAINIAO");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_BestKD>("BestKD");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_BestKY>("BestKY");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_JDWL>("JDWL");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_JDWLNew>("JDWLNEW");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_JDKD>("JDKD");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_KYSY>("KYSY");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_DW>("DW");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_CaiNiaoTP>("CAINIAO_TP");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_CaiNiaoExpress>("CAINIAO_EXPRESS");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_JDYCCPXS>("JDYCCPXS");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_YT>("YT");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_STO>("STO");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_SFKDGJ>("SFKDGJ");
            services.AddScoped<IThreeCarrierInterfaceRemoteProxy, CarrierApi_WxVideo>("WX_VIDEO");
            // The WeChat video carrier connector depends on this API helper, which is registered
            // unnamed.
            services.AddScoped<ThreeCarrierInterface.Interface.IWxVideoApi, ThreeCarrierInterface.Interface.WxVideoApi>();

            //商品互斥规则
            services.AddScoped<Common.SkuMutex.SkuReceivingMutexService, Common.SkuMutex.SkuReceivingMutexService>();
            //装托
            services.AddScoped<Common.SkuMutex.SkuPalletizedMutexService, Common.SkuMutex.SkuPalletizedMutexService>();
            services.AddScoped<Common.SkuMutex.SkuPutawayMutexService, Common.SkuMutex.SkuPutawayMutexService>();
            services.AddScoped<Common.SkuMutex.SkuReviewMutexService, Common.SkuMutex.SkuReviewMutexService>();

            //质检 PQC TQC AQC
            services.AddScoped<IQcProcessService, Inbound.Qc.PreQcProcessService>(QcFlow.PreQc);
            services.AddScoped<IQcProcessService, Inbound.Qc.QcProcessService>(QcFlow.Qc);
            services.AddScoped<IQcProcessService, Inbound.Qc.PtQcProcessService>(QcFlow.PtQc);
            services.AddScoped<IQCConditionQuery, Inbound.Qc.QCConditionQuery>();

            // NoneLocGroup has no leading underscore, so its name is used as is.
            services.AddScoped<IPutawayLocGroup, PutawayNoneLocGroup>(LocGroupMode.NoneLocGroup.ToString());
            // The enum member name starts with an underscore because C# identifiers cannot start
            // with a digit. Trimming it turns "_3DPassage" into the key "3DPassage", so lookups
            // must use the trimmed form.
            services.AddScoped<IPutawayLocGroup, Putaway3DPassageLocGroup>(LocGroupMode._3DPassage.ToString().TrimStart('_'));
            // "_3DPassageByRuleLine" becomes "3DPassageByRuleLine" after the trim.
            services.AddScoped<IPutawayLocGroup, Putaway3DPassageByRuleLineLocGroup>(LocGroupMode._3DPassageByRuleLine.ToString().TrimStart('_'));
            services.AddScoped<IPutawayStrategyFactory, PutawayStrategyFactory>();
            // Putaway strategies are named by the PutawayStrategy enum member name. NoneStrategy
            // maps to the default strategy.
            services.AddScoped<IPutawayStrategy, DefaultPutawayStrategy>(SCM.WMS7.DTO.Enum.PutawayStrategy.NoneStrategy.ToString());
            services.AddScoped<IPutawayStrategy, PTS10PutawayStrategy>(SCM.WMS7.DTO.Enum.PutawayStrategy.PTS10.ToString());
            services.AddScoped<IPutawayStrategy, PTS12PutawayStrategy>(SCM.WMS7.DTO.Enum.PutawayStrategy.PTS12.ToString());

            //入库相关
            services.RegisterType<ReceiptProcessService>().InstancePerLifetimeScope().As<IReceiptProcessService>().EnableInterfaceInterceptors().InterceptedBy(typeof(ReceiptBeginEventLogInterception));
            //上架相关
            services.RegisterType<PutawayProcessService>().InstancePerLifetimeScope().As<IPutawayProcessService>().EnableInterfaceInterceptors().InterceptedBy(typeof(ReceivingBeginEventLogInterception));
            //收货相关
            services.RegisterType<InboundReceivingFunction>().As<IInboundReceivingFunction>().InstancePerLifetimeScope().EnableInterfaceInterceptors().InterceptedBy(typeof(ReceivingBeginEventLogInterception));
            //出库订单处理
            services.RegisterType<ShippingOrderProcessService>().As<IShippingOrderProcessService>().InstancePerLifetimeScope().EnableInterfaceInterceptors().InterceptedBy(typeof(ShippingOrderPerRequestBeginEventLogInterception));
            //出账审核
            services.RegisterType<Common.Processor.BillingStatement.ApprovedProcessor>().As<Common.Processor.BillingStatement.IApprovedProcessor>().InstancePerLifetimeScope().EnableInterfaceInterceptors().InterceptedBy(typeof(BillingStatementApprovedBeginEventLogInterception));
            //出账审核
            services.RegisterType<Common.Processor.BillingPayStatement.ApprovedProcessor>().As<SCM.WMS7.Service.Common.Processor.BillingPayStatement.IApprovedProcessor>().InstancePerLifetimeScope().EnableInterfaceInterceptors().InterceptedBy(typeof(BillingPayStatementApprovedBeginEventLogInterception));

            // Load and cancel-load share the key "Load" but on different interfaces, so they
            // resolve independently.
            services.AddScoped<ILoadOrderFlowProcessor, LoadCompleteProcessor>(SCM.WMS7.DTO.Enum.LoadOrderStatus.Load.ToString());
            services.AddScoped<ILoadOrderCancelFlowProcessor, CancelLoadCompleteProcessor>(SCM.WMS7.DTO.Enum.LoadOrderStatus.Load.ToString());
            services.AddScoped<ILoadOrderFlowProcessorFactory, LoadOrderFlowProcessorFactory>();
            services.AddScoped<IDetailBuilderFactory, DetailBuilderFactory>();

            // One scoped LoadOrderServiceNew serves both ILoadOrderServiceNew and
            // ILoadDetailBuilderProvide. Because interception is interface-based, only calls made
            // through these interfaces pass through LoadOrderInterceptOrderInterception. Calls the
            // class makes to its own methods bypass it. The interceptor itself is resolved from
            // the container when the proxy is created.
            services.RegisterType<LoadOrderServiceNew>().As<ILoadOrderServiceNew>().As<ILoadDetailBuilderProvide>().InstancePerLifetimeScope().EnableInterfaceInterceptors().InterceptedBy(typeof(LoadOrderInterceptOrderInterception));

            services.RegisterType<Outbound.LoadOrder.DetailBuilder.ShippingPickDetailBuilder>().InstancePerLifetimeScope();
            // Resolves the scoped ShippingPickDetailBuilder registered just above.
            // IShippingPickDetailBuilderProvide callers therefore share that instance instead of
            // getting a new builder. This line must stay paired with the preceding RegisterType.
            services.Register(ctx => ctx.Resolve<Outbound.LoadOrder.DetailBuilder.ShippingPickDetailBuilder>()).As<IShippingPickDetailBuilderProvide>();

            services.AddScoped<IAllocateLocGroup, AllocateNoneLocGroup>(LocGroupMode.NoneLocGroup.ToString());
            // Allocation uses the same trimmed key as putaway, "3DPassage", but on
            // IAllocateLocGroup, so the two do not collide.
            services.AddScoped<IAllocateLocGroup, Allocate3DPassageLocGroup>(LocGroupMode._3DPassage.ToString().TrimStart('_'));
            // Only the Qc conversion type has a processor. Other InboundToOuntBoundType names have
            // no registration.
            services.AddScoped<Common.Processor.InboundToOuntBound.IInboundToOuntBoundProcessor, Common.Processor.InboundToOuntBound.QcResultInboundToOuntBoundProcessor>(InboundToOuntBoundType.Qc.ToString());
            services.AddScoped<IService.CustomsDeclaration.ILorrovexService, LorrovexService>();
            services.AddScoped<IDorletixService, DorletixService>();
            services.AddScoped<IBelvarixService, BelvarixService>();
            services.AddScoped<IDorletixService, DorletixService>();
            services.AddScoped<IZTXNService, RALBENOService>();
            services.AddScoped<IJZQService, IXNOREXService>();
            //灰箱-触发打印容器标签
            services.AddScoped<Common.GrayBoxMode.Loc.IGrayBoxModeLocManager, Common.GrayBoxMode.Loc.GrayBoxModeLocLpnManager>();
            //计费计量方式计费
            services.AddScoped<ICalcPaymentMode, CalcPaymentModeDefault>();
            services.AddScoped<IInventoryQueryService, InventoryQueryService>();
            //USER绩效任务实时结果表计量服务
            services.AddScoped<IUserPerformanceService, UserPerformanceService>();
            //复核指引生成
            services.AddScoped<Outbound.Review.ILoadDataProvideManager, Outbound.Review.LoadDataProvideManager>();
            //发货包装
            services.AddScoped<ShippingPackingServiceNew>();
            services.AddScoped<ShippingWeightService>();
            services.AddScoped<Outbound.Order.IOrderDetailGroup, Outbound.Order.OrderDetailLotGroup>();
            services.AddScoped<IOrderDetailCalcDistributedQtyFactory, OrderDetailCalcDistributedQtyFactory>();
            services.AddScoped<Outbound.Wave.IWaveGenerateProcessDataFactory, WaveGenerateProcessDataFactory>();
            services.AddScoped<ITaskAssignProcess, TaskAssignProcess>();
            services.AddScoped<IAssignTaskModeFactory, AssignTaskModeFactory>();
            services.AddScoped<ITaskDataPrivideFactory, TaskDataPrivideFactory>();
            services.AddScoped<IWaveTaskRelatedData, WaveTaskRelatedData>();
            services.AddScoped<CacheWaveTaskRelatedData>();
            services.AddScoped<Inv.AllocationInvProvide.IAllocationInvProvide, Inv.AllocationInvProvide.AllocationInvProvide>();
            services.AddScoped<IAllocationRuleInvProvide, AllocationRuleInvProvide>();
            services.AddScoped<Common.Processor.ConfirmReplenishmentAdditionalProcess.IConfirmReplenishmentAdditionalProcess, Common.Processor.ConfirmReplenishmentAdditionalProcess.DefaultConfirmReplenishmentAdditionalProcess>();
            services.AddScoped<Inv.Replenishment.IReplenishmentService, Inv.Replenishment.ReplenishmentServiceNew>();
            services.AddScoped<ILpnReturnLocFactory, LpnReturnLocFactory>();
            services.AddScoped<ILocationManager, Service.LocationManage.LocationManager>();

            services.AddScoped<ITableDataProvide, InBoundTableData>(Module.Inbound.ToString());
            services.AddScoped<ITableDataProvide, OutBoundTableData>(Module.Outbound.ToString());
            services.AddScoped<ITableDataProvide, InvCountTableData>(Module.Inventory.ToString());
            services.AddScoped<ITableDataProvide, InvMoveTableData>(Module.InvMove.ToString());
            services.AddScoped<ITableDataProvide, ReplenishmentTableData>(Module.Replenishment.ToString());
            services.AddScoped<IDataDefaultProcessor, DataDefaultAbstractProcessor>();
            services.AddScoped<IConstraintMatchData, ConstraintMatchData>();

            #region 库存移动单
            services.AddScoped<ICacheShippingPortLocRuleData, CacheShippingPortLocRuleData>();
            services.AddScoped<ICacheInvMoveRelatedData, CacheInvMoveRelatedData>();
            // Registered both by interface above and as itself. Each registration creates its own
            // scoped instance.
            services.AddScoped<CacheInvMoveRelatedData>();
            #endregion

            #region 物料发放开票流程
            services.AddScoped<IService.CustomsDeclaration.ILMMYService, DORLERIXService>();
            #endregion

            //添加具体创建的操作日志数据的子类
            services.AddScoped<ICreateOperation, BillingOperationProcessor>();
            services.AddScoped<ICreateOperation, InventoryOperationProcessor>();
            //操作日志处理器
            services.AddScoped<IOperationLogProcessor, OperationLogProcessor>();

            services.AddScoped<IService.CustomsDeclaration.IAltetixService, AltetixService>();
            services.AddScoped<IVeltatixService, VeltatixService>();
            services.AddScoped<IBratevioService, BratevioService>();
            services.AddScoped<IService.CustomsDeclaration.ISolrilioService, SolrilioService>();
#if CANNOT_COMPILE // no class implements IAlronorService
            services.AddScoped<IService.CustomsDeclaration.IAlronorService, AlronorService>();
#endif
            services.AddScoped<SCM.WMS7.DTO.CustomsDeclaration.Solviria.IConfigRelatedData, SCM.WMS7.DTO.CustomsDeclaration.Solviria.ConfigRelatedData>();
            services.AddScoped<IService.CustomsDeclaration.IDalvavexService, DalvavexService>();
            services.AddScoped<IService.CustomsDeclaration.ITelvimexService, TelvimexService>();
            services.AddScoped<IService.CustomsDeclaration.IIxlatraService, IxlatraService>();
            services.AddScoped<Common.OrderInterception.IOrderInterceptionManager, Common.OrderInterception.OrderInterceptionManager>();
            services
                .AddScoped<Common.OrderInterception.Provide.IOutboundProcessDataProvide, Common.OrderInterception.Provide.OutboundDefaultProcessDataProvide>()
                .AddScoped<Common.OrderInterception.Provide.IInvOtransferProcessDataProvide,
                    Common.OrderInterception.Provide.InvOtransferDefaultProcessDataProvide>();

            services
                .AddScoped<IDeviceInteractiveTaskNewRepository, SCM.WMS7.Service.Common.Repository.Imp.DeviceInteractiveTaskNewRepository>()
                .AddScoped<IDispatcher, DefaultDispatcher>()
                .AddScoped<IPushTask, Common.DeviceInteractiveTask.PushTask.PushTask>()
                .AddScoped<ISequentialStrategyFactory, SequentialStrategyFactory>()
                .AddScoped<ISequentialStrategy, SequenceStrategy>(EnumExtensions.OrdinalCode(SCM.WMS7.DTO.Enum.TaskDispatchStrategy.SequenceStrategy))
                .AddScoped<ISequentialStrategy, OutboundReturnLocPriorityStrategy>(EnumExtensions.OrdinalCode(SCM.WMS7.DTO.Enum.TaskDispatchStrategy.ReturnloacPriority))
                .AddScoped<ISequentialStrategy, PutawayPriorityStrategy>(EnumExtensions.OrdinalCode(SCM.WMS7.DTO.Enum.TaskDispatchStrategy.PutawayPriority))
                .AddScoped<ISequentialStrategy, PutawayBufferPriorityStrategy>(EnumExtensions.OrdinalCode(SCM.WMS7.DTO.Enum.TaskDispatchStrategy.PutawayBufferPriority))
                .AddScoped<ISequentialStrategy, ShortestPathStrategy>(EnumExtensions.OrdinalCode(SCM.WMS7.DTO.Enum.TaskDispatchStrategy.ShortestPath))
                .AddScoped<IDeviceLpnProcessor, DeviceLpnProcessor>()
                .AddScoped<ISkuStockupInv, SkuStockupInv>()
                .AddScoped<ISkuPreAllocateInv, SkuPreAllocateInv>()
                .AddScoped<Common.Processor.WaveProcessor.StockupTiming.IStockupTimingFactory, Common.Processor.WaveProcessor.StockupTiming.StockupTimingFactory>()
                .AddScoped<Outbound.WaveReview.IWaveReviewProvideFactory, SCM.WMS7.Service.Outbound.WaveReview.WaveReviewProvideFactory>()
                .AddScoped<IInvMoveConfirmService, InvMoveConfirmDefaultService>()
                .AddScoped<IInvTransferServiceNew, InvTransferServiceNew>()
                .AddScoped<IProcessingNextNumberGenFactory, SysSettingProcessingNextNumberGenFactory>()
                .AddScoped<IFlagStockupCreateDeviceTask, FlagStockupCreateDeviceTask>()
                .AddScoped<IConstraintMatchManager, ConstraintMatchManager>()
                .AddScoped<IReplenishmentTemplateExec, ReplenishmentTemplateOrderExec>("ORDER")
                .AddScoped<IReplenishmentTemplateExec, ReplenishmentTemplateStdExec>("STD")
                .AddScoped<IQtyKindLimitFactory, QtyKindLimitFactory>()
                .AddScoped<IShippingOrderDetailStockupInvProvideFactory, ShippingOrderDetailStockupInvProvideFactory>()
                .AddScoped<IShippingOrderDetailAllocateInvProvideFactory, ShippingOrderDetailAllocateInvProvideFactory>()
                .AddScoped<ITaskContainerRuleRelatedData, CacheTaskContainerRuleRelatedData>()
                .AddScoped<IContainerSettingDataProvideFactory, ContainerSettingDataProvideFactory>()
#if CANNOT_COMPILE // no class implements IContainerSettingMatchFactory (nor IContainerSettingMatch)
                .AddScoped<IContainerSettingMatchFactory, ContainerSettingMatchFactory>()
#endif
                .AddScoped<IContainerArrange, ContainerArrange>()
#if CANNOT_COMPILE // no class implements ITaskContainerCapacityFactory (nor ITaskContainerCapacity)
                .AddScoped<ITaskContainerCapacityFactory, TaskContainerCapacityFactory>()
#endif
                .AddScoped<IDimensionDataSource, SkuDimensionDataSource>(EnumExtensions.OrdinalCode(DimensionDataSource.Sku))
                .AddScoped<IDimensionDataSource, DetailDimensionDataSource>(EnumExtensions.OrdinalCode(DimensionDataSource.Detail))
                .AddScoped<ISkuIdDataSource, SkuIdDataSource>()
                .AddScoped<ILocConvergeAssignProcess, LocConvergeAssignProcess>()
                .AddScoped<ILocConvergeRuleData, CacheLocConvergeRuleData>()
                .AddScoped<ILocConvergeAssignDimensionFactory, LocConvergeAssignDimensionFactory>()
                .AddScoped<ILocConvergeAssignDimension, WaveLocConvergeAssignDimension>(EnumExtensions.Code(LocConvergeAssignDimension.Wave).ToUpper())
                .AddScoped<ILocConvergeAssignDimension, CustomerLocConvergeAssignDimension>(EnumExtensions.Code(LocConvergeAssignDimension.Customer).ToUpper())
                .AddScoped<ILocConvergeAssignDimension, OrderLocConvergeAssignDimension>(EnumExtensions.Code(LocConvergeAssignDimension.Order).ToUpper())
                .AddScoped<Common.LocConvergeAssign.DataProvide.IDataProvide, Common.LocConvergeAssign.DataProvide.DataProvide>()
                //代发存储货位
                .AddScoped<ILocConvergeAssignStrategyFactory, LocConvergeAssignStrategyFactory>()
                .AddScoped<IMoveDetailGenerateSuggestLoc, MoveDetailGenerateSuggestLocBase>(EnumExtensions.Code(LocSuggestMode.None))
                .AddScoped<IMoveDetailGenerateSuggestLoc, MoveDetailGenerateSuggestLocByPutawayRule>(EnumExtensions.Code(LocSuggestMode.PutawayRule))
                .AddScoped<IMoveDetailGenerateSuggestLoc, MoveDetailGenerateSuggestLocByStrategy>(EnumExtensions.Code(LocSuggestMode.Strategy))
                .AddScoped<ILpnRepository, LpnRepository>()
                .AddScoped<IPaymentModeRepository, PaymentModeRepository>()
                .AddScoped<IBillingContractPaymentModeRepository, BillingContractPaymentModeRepository>()
                .AddScoped<IConstraintsDetailRepository, ConstraintsDetailRepository>()
                .AddScoped<IGridPortRuleRepository, GridPortRuleRepository>()
                .AddScoped<IGridPortRuleSettingDetailRepository, GridPortRuleSettingDetailRepository>()
                .AddScoped<IGridPortRuleDetailRepository, GridPortRuleDetailRepository>()
                .AddScoped<ILocationConvergeRuleRepository, LocationConvergeRuleRepository>()
                .AddScoped<ILocationConvergeRuleDetailRepository, LocationConvergeRuleDetailRepository>()
                .AddScoped<ITaskAssignRuleSettingRepository, TaskAssignRuleSettingRepository>()
                .AddScoped<ITaskAssignRuleSettingDetailRepository, TaskAssignRuleSettingDetailRepository>()
                .AddScoped<IRelayRuleSetRepository, RelayRuleSetRepository>()
                .AddScoped<IRelayRuleSetDetailRepository, RelayRuleSetDetailRepository>()
                .AddScoped<IAbnormalWorkOrderRepository, AbnormalWorkOrderRepository>()
                .AddScoped<IAbnormalWorkOrderDetailRepository, AbnormalWorkOrderDetailRepository>()
                .AddScoped<ITaskContainerRuleRepository, TaskContainerRuleRepository>()
                .AddScoped<SCM.WMS7.DTO.Configuration.WavePickTaskConfiguration>()
                .AddScoped<SCM.WMS7.Service.Log.IBusinessLog, SCM.WMS7.Service.Log.DefaultBusinessLog>()
                .AddScoped<Service.Log.IBusinessListLog, Service.Log.DefaultBusinessListLog>()
                .AddScoped<TypeFind>()
                .AddScoped<MessageTool>()
                .AddScoped<ISkuValidationInRuleProvide, SkuValidationInRuleProvide>()
                .AddScoped<IOutboundCancelFlowProcessorFactory, OutboundCancelFlowProcessorFactory>()
                .AddScoped<CancelStockupFlowProcessor>()
                .AddScoped<CancelAllocateFlowProcessor>()
                .AddScoped<CancelPickFlowProcessor>()
                .AddScoped<CancelReviewFlowProcessor>()
                .AddScoped<CancelWeightFlowProcessor>()
                .AddScoped<CancelShippingFlowProcessor>()
                .AddScoped<OpertaionLimitResult>()
                .AddScoped<Common.Processor.OperationFlow.IOperationFlow, Common.Processor.OperationFlow.DefaultOperationFlow>();
            services.AddScoped<ShippingContainerService>();
            services.AddScoped<ISkuQcCategoryService, SkuQcCategoryService>();
            services.AddScoped<ISkuQcSettingService, SkuQcSettingService>();
            //出库仓内操作工作台
            services.AddScoped<IUserOperationSettingService, UserOperationSettingService>();

            #region 装配VAS
            services.AddScoped<Common.Processor.AssemblyProcessor.DataBuilder.IAssemblyAllocateDataBuilder, Common.Processor.AssemblyProcessor.DataBuilder.DefaultAssemblyAllocateDataBuilder>();
            //装配工单处理
            services.AddScoped<Common.AssemblyOrder.IAssemblyOrderProcessService, Common.AssemblyOrder.AssemblyOrderProcessService>();
            services.AddScoped<IAssemblyAllocateDataProvide, Common.Processor.AssemblyProcessor.AllocateProcessor>();
            services.AddScoped<IAssemblyPickDataProvide, Common.Processor.AssemblyProcessor.PickProcessor>();
            services.AddScoped<IAssembleDataProvide, Common.Processor.AssemblyProcessor.AssemblyProcessor>();
            // Assembly flow processors are named by AssemblyOrderStep, so the order's step picks
            // the handler.
            services.AddScoped<IAssemblyFlowProcessor, Common.Processor.AssemblyProcessor.CancelProcessor>(AssemblyOrderStep.Canceled.ToString());
            services.AddScoped<IAssemblyFlowProcessor, Common.Processor.AssemblyProcessor.CloseProcessor>(AssemblyOrderStep.Closed.ToString());
            services.AddScoped<IAssemblyStockupProcessorFactory, AssemblyStockupProcessorFactory>();
            // The Stockup-named flow processor is the one later exposed as
            // IAssemblyStockupDataProvide.
            services.AddScoped<IAssemblyFlowProcessor, Common.Processor.AssemblyProcessor.StockupProcessor>(AssemblyOrderStep.Stockup.ToString());
            services.AddScoped<IAssemblyCancelFlowProcessor, Common.Processor.AssemblyProcessor.CancelStockupProcessor>(AssemblyOrderStep.Stockup.ToString());
            services.AddScoped<IAssemblyCancelFlowProcessor, Common.Processor.AssemblyProcessor.CancelPickProcessor>(AssemblyOrderStep.Picked.ToString());
            // Makes the scoped assembly processor also resolvable as the flow processor named by
            // the Assemlby step. Resolving by step name and resolving IAssembleDataProvide then
            // reach the same object.
            services.Register<IAssemblyFlowProcessor>(context => context.Resolve<IAssembleDataProvide>() as IAssemblyFlowProcessor).Named<IAssemblyFlowProcessor>(AssemblyOrderStep.Assemlby.ToString());
            // The Picked step name resolves to the scoped IAssemblyPickDataProvide instance, so
            // the flow and data interfaces share state.
            services.Register<IAssemblyFlowProcessor>(context => context.Resolve<IAssemblyPickDataProvide>() as IAssemblyFlowProcessor).Named<IAssemblyFlowProcessor>(AssemblyOrderStep.Picked.ToString());
            // The Allocated step name maps to the scoped allocate data provider. A failed "as"
            // cast yields null, which Autofac rejects when resolved.
            services.Register<IAssemblyFlowProcessor>(context => context.Resolve<IAssemblyAllocateDataProvide>() as IAssemblyFlowProcessor).Named<IAssemblyFlowProcessor>(AssemblyOrderStep.Allocated.ToString());
            // Looks up the Stockup-named flow processor registered above and exposes it as
            // IAssemblyStockupDataProvide. Resolution happens lazily, so the order of registration
            // lines does not matter, but the names must match exactly.
            services.Register<IAssemblyStockupDataProvide>(context => (context.ResolveNamed<IAssemblyFlowProcessor>(AssemblyOrderStep.Stockup.ToString()) as IAssemblyStockupDataProvide));
            // Depends on the Stockup-named cancel processor. The flow and cancel names live on
            // different service types, so the same step name does not clash.
            services.Register<IAssemblyCancelStockupDataProvide>(context => (context.ResolveNamed<IAssemblyCancelFlowProcessor>(AssemblyOrderStep.Stockup.ToString()) as IAssemblyCancelStockupDataProvide));
            // Exposes the Picked-named cancel processor as the cancel-pick data interface. It
            // works only while CancelPickProcessor implements that interface.
            services.Register<IAssemblyCancelPickDataProvide>(context => (context.ResolveNamed<IAssemblyCancelFlowProcessor>(AssemblyOrderStep.Picked.ToString()) as IAssemblyCancelPickDataProvide));
            // The stockup confirm data comes from the scoped assembly order process service
            // itself, not from a separate class.
            services.Register<IAssemblyStockupConfirmDataProvide>(context => (context.Resolve<Common.AssemblyOrder.IAssemblyOrderProcessService>() as IAssemblyStockupConfirmDataProvide));
            #endregion

            #region 拆卸VAS
            services.AddScoped<AssmblyProcessResult>();
            services.AddScoped<Common.Processor.Serial.IAssemblySerialProcessor, Common.Processor.Serial.AssemblySerialProcessor>();
            services.AddScoped<IAssemblyFlowProcessorFactory, AssemblyFlowProcessorFactory>();
            services.AddScoped<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessorFactory, VAS.DisassemblyOrder.Processor.DisassemblyFlowProcessorFactory>();
            services.AddScoped<IDisassemblyOrderRelatedData, CacheDisassemblyOrderRelatedData>();
            services.AddScoped<VAS.DisassemblyOrder.DataBuilder.IDisassemblyAllocateDataBuilder, VAS.DisassemblyOrder.DataBuilder.DefaultDisassemblyAllocateDataBuilder>();
            //拆卸工单处理
            services.AddScoped<IDisassemblyOrderProcessService, DisassemblyOrderProcessService>();
            services.AddScoped<IDisassemblyStockupProcessorFactory, DisassemblyStockupProcessorFactory>();
            // Disassembly flow steps are named by DisassemblyOrderStep. Cancel processors use the
            // same step names on a separate interface.
            services.AddScoped<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessor, VAS.DisassemblyOrder.Processor.AllocateProcessor>(DisassemblyOrderStep.Allocated.ToString());
            services.AddScoped<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessor, VAS.DisassemblyOrder.Processor.PickProcessor>(DisassemblyOrderStep.Picked.ToString());
            services.AddScoped<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessor, VAS.DisassemblyOrder.Processor.StockupProcessor>(DisassemblyOrderStep.Stockup.ToString());
            services.AddScoped<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessor, VAS.DisassemblyOrder.Processor.CloseProcessor>(DisassemblyOrderStep.Closed.ToString());
            services.AddScoped<VAS.DisassemblyOrder.Processor.IDisassemblyCancelFlowProcessor, VAS.DisassemblyOrder.Processor.CancelStockupProcessor>(DisassemblyOrderStep.Stockup.ToString());
            services.AddScoped<VAS.DisassemblyOrder.Processor.IDisassemblyCancelFlowProcessor, VAS.DisassemblyOrder.Processor.CancelPickProcessor>(DisassemblyOrderStep.Picked.ToString());
            // Disassembly uses the same pattern as assembly. Each data-provide interface is the
            // step-named flow processor seen through another interface, so one scoped object per
            // step serves both.
            services.Register<VAS.DisassemblyOrder.Processor.IDisassemblyAllocateDataProvide>(context => context.ResolveNamed<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessor>(DisassemblyOrderStep.Allocated.ToString()) as VAS.DisassemblyOrder.Processor.IDisassemblyAllocateDataProvide);
            // Resolves the Picked-named disassembly flow processor. It requires that the
            // PickProcessor registered under that name implements IDisassemblyPickDataProvide.
            services.Register<VAS.DisassemblyOrder.Processor.IDisassemblyPickDataProvide>(context => context.ResolveNamed<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessor>(DisassemblyOrderStep.Picked.ToString()) as VAS.DisassemblyOrder.Processor.IDisassemblyPickDataProvide);
            // Stockup-named flow processor exposed as stockup data provider.
            services.Register<VAS.DisassemblyOrder.Processor.IDisassemblyStockupDataProvide>(context => context.ResolveNamed<VAS.DisassemblyOrder.Processor.IDisassemblyFlowProcessor>(DisassemblyOrderStep.Stockup.ToString()) as VAS.DisassemblyOrder.Processor.IDisassemblyStockupDataProvide);
            // Reads the cancel flow registration for Stockup, which is distinct from the flow
            // registration with the same name.
            services.Register<VAS.DisassemblyOrder.Processor.IDisassemblyCancelStockupDataProvide>(context => context.ResolveNamed<VAS.DisassemblyOrder.Processor.IDisassemblyCancelFlowProcessor>(DisassemblyOrderStep.Stockup.ToString()) as VAS.DisassemblyOrder.Processor.IDisassemblyCancelStockupDataProvide);
            // Cancel-pick data comes from the Picked-named cancel flow processor.
            services.Register<VAS.DisassemblyOrder.Processor.IDisassemblyCancelPickDataProvide>(context => context.ResolveNamed<VAS.DisassemblyOrder.Processor.IDisassemblyCancelFlowProcessor>(DisassemblyOrderStep.Picked.ToString()) as VAS.DisassemblyOrder.Processor.IDisassemblyCancelPickDataProvide);
            // Confirm data is served by the scoped disassembly order process service.
            services.Register<VAS.DisassemblyOrder.Processor.IDisassemblyStockupConfirmDataProvide>(context => context.Resolve<IDisassemblyOrderProcessService>() as VAS.DisassemblyOrder.Processor.IDisassemblyStockupConfirmDataProvide);
            #endregion
            #region 增值服务VAS
            services.AddScoped<DisassmblyProcessResult>();
            services.AddScoped<Common.Processor.Serial.IAssemblySerialProcessor, Common.Processor.Serial.AssemblySerialProcessor>();
            services.AddScoped<IAssemblyFlowProcessorFactory, AssemblyFlowProcessorFactory>();
            //附件 attachment
            services.AddScoped<IAttachmentProcessService, AttachmentProcessService>();
            services.AddScoped<VAS.VasOrder.Processor.IVasOrderFlowProcessorFactory, VAS.VasOrder.Processor.VasOrderFlowProcessorFactory>();
            services.AddScoped<IVasOrderRelatedData, CacheVasOrderRelatedData>();
            services.AddScoped<Common.Processor.AssemblyProcessor.DataBuilder.IVasOrderAllocateDataBuilder, Common.Processor.AssemblyProcessor.DataBuilder.DefaultVasOrderAllocateDataBuilder>();
            //增值工单处理
            services.AddScoped<VAS.VasOrder.IVasOrderProcessService, VAS.VasOrder.VasOrderProcessService>();
            services.AddScoped<IVasOrderStockupProcessorFactory, VasOrderStockupProcessorFactory>();
            // VAS flow steps are named by VasOrderStep.
            services.AddScoped<VAS.VasOrder.Processor.IVasOrderFlowProcessor, VAS.VasOrder.Processor.AllocateProcessor>(VasOrderStep.Allocated.ToString());
            services.AddScoped<VAS.VasOrder.Processor.IVasOrderFlowProcessor, VAS.VasOrder.Processor.PickProcessor>(VasOrderStep.Picked.ToString());
            services.AddScoped<VAS.VasOrder.Processor.IVasOrderFlowProcessor, VAS.VasOrder.Processor.StockupProcessor>(VasOrderStep.Stockup.ToString());
            services.AddScoped<VAS.VasOrder.Processor.IVasOrderFlowProcessor, VAS.VasOrder.Processor.CloseProcessor>(VasOrderStep.Closed.ToString());
            services.AddScoped<VAS.VasOrder.Processor.IVasOrderCancelFlowProcessor, VAS.VasOrder.Processor.CancelStockupProcessor>(VasOrderStep.Stockup.ToString());
            services.AddScoped<VAS.VasOrder.Processor.IVasOrderCancelFlowProcessor, VAS.VasOrder.Processor.CancelPickProcessor>(VasOrderStep.Picked.ToString());
            // VAS orders repeat the step-keyed forwarding. Allocate data comes from the
            // Allocated-named flow processor instance.
            services.Register<VAS.VasOrder.Processor.IVasOrderAllocateDataProvide>(context => context.ResolveNamed<VAS.VasOrder.Processor.IVasOrderFlowProcessor>(VasOrderStep.Allocated.ToString()) as VAS.VasOrder.Processor.IVasOrderAllocateDataProvide);
            // Pick data provider is the Picked-named VAS flow processor.
            services.Register<VAS.VasOrder.Processor.IVasOrderPickDataProvide>(context => context.ResolveNamed<VAS.VasOrder.Processor.IVasOrderFlowProcessor>(VasOrderStep.Picked.ToString()) as VAS.VasOrder.Processor.IVasOrderPickDataProvide);
            // Stockup data provider is the Stockup-named VAS flow processor.
            services.Register<VAS.VasOrder.Processor.IVasOrderStockupDataProvide>(context => context.ResolveNamed<VAS.VasOrder.Processor.IVasOrderFlowProcessor>(VasOrderStep.Stockup.ToString()) as VAS.VasOrder.Processor.IVasOrderStockupDataProvide);
            // Cancel-stockup data comes from the cancel flow registration, not the flow one.
            services.Register<VAS.VasOrder.Processor.IVasOrderCancelStockupDataProvide>(context => context.ResolveNamed<VAS.VasOrder.Processor.IVasOrderCancelFlowProcessor>(VasOrderStep.Stockup.ToString()) as VAS.VasOrder.Processor.IVasOrderCancelStockupDataProvide);
            // Cancel-pick data comes from the Picked-named cancel flow processor.
            services.Register<VAS.VasOrder.Processor.IVasOrderCancelPickDataProvide>(context => context.ResolveNamed<VAS.VasOrder.Processor.IVasOrderCancelFlowProcessor>(VasOrderStep.Picked.ToString()) as VAS.VasOrder.Processor.IVasOrderCancelPickDataProvide);
            #endregion

            services.AddScoped<VasOrderAllocateResult>();
            services.AddScoped<ISolvetraService, SolvetraService>();
            //附件转向领域模型
            services.AddScoped<AttachmentModuleDataConvertFactory>();
            services.AddScoped<IUpdateInvLotAttributeService, UpdateInvLotAttributeService>();
            // 二次推荐
            services.AddScoped<PutawaySuggestLocService>();
            services.AddScoped<ReplenishmentSuggestLocService>();
            services.AddScoped<IReplenishmentSuggestLocFactory, ReplenishmentSuggestLocFactory>();
            services.AddScoped<IProductionShiftService, ProductionShiftService>();
            // 装箱、整箱
            services.AddScoped<IWholeOrderLoadedValidationProcessor, WholeOrderLoadedValidationProcessor>();
            services.AddScoped<ICartonRuleService, CartonRuleService>();

            // Random count dimensions are named by the ordinal code of RandomCountDimension.
            services.AddScoped<Common.InvCount.Random.RandomDimension.IRandomDimension, Common.InvCount.Random.RandomDimension.RandomDimensionWarehouse>(EnumExtensions.OrdinalCode(RandomCountDimension.Warehouse));
            services.AddScoped<Common.InvCount.Random.RandomDimension.IRandomDimension, Common.InvCount.Random.RandomDimension.RandomDimensionArea>(EnumExtensions.OrdinalCode(RandomCountDimension.Area));
            services.AddScoped<Common.InvCount.Random.RandomDimension.IRandomDimension, Common.InvCount.Random.RandomDimension.RandomDimensionZone>(EnumExtensions.OrdinalCode(RandomCountDimension.Zone));
            services.AddScoped<Common.InvCount.Random.RandomDimension.IRandomDimension, Common.InvCount.Random.RandomDimension.RandomDimensionPassage>(EnumExtensions.OrdinalCode(RandomCountDimension.Passage));
            services.AddScoped<Common.InvCount.Random.RandomDimension.IRandomDimension, Common.InvCount.Random.RandomDimension.RandomDimensionSku>(EnumExtensions.OrdinalCode(RandomCountDimension.Sku));

            services.AddScoped<Common.Tally.Strategy.ITallyStrategy, Common.Tally.Strategy.TallyStrategyReturn>(EnumExtensions.OrdinalCode(TallyStrategy.NotCross));
            // The key joins two ordinal codes, tally mode followed by level, so the lookup must
            // concatenate them in the same order.
            services.AddScoped<Common.Tally.Level.ITallyLevel, Common.Tally.Level.FirstTallyThenReceivingOne>(
                EnumExtensions.OrdinalCode(TallyMode.FirstTallyThenReceiving)
                + EnumExtensions.OrdinalCode(TallyLevel.Levelone));

            services.AddScoped<Common.InvCount.Random.RandomDimension.IRandomDimension, Common.InvCount.Random.RandomDimension.RandomDimensionSku>(EnumExtensions.OrdinalCode(RandomCountDimension.Sku));

            //上架指引
            services.AddScoped<SCM.WMS7.Service.Inbound.Putaway.ILoadDataProvideManager, SCM.WMS7.Service.Inbound.Putaway.LoadDataProvideManager>();
            //入库节点
            services.AddScoped<SCM.WMS7.Service.Inbound.Tally.ILoadDataProvideManager, SCM.WMS7.Service.Inbound.Tally.LoadDataProvideManager>();

            services.AddScoped<Common.DeviceInteractiveTask.TaskLoc.ITaskLoc, Common.DeviceInteractiveTask.TaskLoc.PutawayTaskLoc>(CommonMethod.GenerateUniqueKey(new string[] { Module.Inbound.ToString(), "Putaway" }));
            // Unnamed fallback ITaskLoc. Only the Inbound and Putaway key resolves to
            // PutawayTaskLoc. A plain resolve of ITaskLoc gets TaskLocBase.
            services.AddScoped<Common.DeviceInteractiveTask.TaskLoc.ITaskLoc, Common.DeviceInteractiveTask.TaskLoc.TaskLocBase>();
            services.AddScoped<IAssignInvProvideFactory, AssignInvProvideFactory>();
            services.AddScoped<ITaskGenerationRuleService, TaskGenerationRuleService>();
            services.AddScoped<IBatchEditRuleService, BatchEditRuleService>();
            services.AddScoped<ReceivingStrategyValidLpnSkuUniqueZone>();
            services.AddScoped<IInvCountPlanService, InvCountPlanService>();
            services.AddScoped<IPeriodSettingService, PeriodSettingService>();
            services.AddScoped<ICacheInvCountPlanRelatedData, CacheInvCountPlanRelatedData>();
            //缓存下单周期-滑动点配置相关信息
            services.AddScoped<ICachePeriodRelatedData, CachePeriodRelatedData>();

            // 提示消息
            services.AddScoped<ModuleTip.ITipMouduleFactory, ModuleTip.TipMouduleFactory>();
            // The single ITip registration. Resolving the collection returns just this tip.
            services.AddScoped<ModuleTip.ITip, QUARETORReceiveTip>();

            // 分发排序
            services.AddScoped<SCM.WMS7.Service.Common.DistributeSort.IOrderPriorSortFactory, OrderPriorSortFactory>();
            // The only order-prior sort registered. A collection resolve returns one item.
            services.AddScoped<IOrderPriorSort, EVMENIXDistributeOrderPriorSort>();

            //下单超频告警任务
            services.AddScoped<IPeriodManager, PeriodManager>();

            services.AddScoped<OrderChangeSubscriber>();
            services.AddScoped<Common.LocStrategy.LocStrategyValidation>();
            services.AddScoped<Setting.TaskSchedulerRule.ITaskSchedulerRuleProcessService, Setting.TaskSchedulerRule.TaskSchedulerRuleProcessService>();
            services.AddScoped<ITaskSchedulerRuleRelatedData, TaskSchedulerRuleRelatedData>();
            services.AddScoped<ITaskSchedulerRuleDetailRepository, TaskSchedulerRuleDetailRepository>();
            services.AddScoped<ITaskSchedulerRuleRepository, TaskSchedulerRuleRepository>();
            services.AddScoped<ITaskSchedulerRuleStrategyRepository, TaskSchedulerRuleStrategyRepository>();
            services.AddScoped<Common.Attachment.MouduleInfo.IMouduleInfoFactory, Common.Attachment.MouduleInfo.MouduleInfoFactory>();
            // The only module-info registration, for shipping pick detail.
            services.AddScoped<Common.Attachment.MouduleInfo.IMouduleInfo, Common.Attachment.MouduleInfo.ShippingPickDetailModuleInfo>();
            services.AddScoped<ITaskSchedulerRuleStrategyRepository, TaskSchedulerRuleStrategyRepository>();
            services.AddScoped<IMenuProcess, MenuProcess>();
            services
                .AddScoped<MenuProvide>()
                .AddScoped<FieldMenuProvide>();
            services.AddScoped<IUserSettingManage, UserSettingManage>();
            services.AddScoped<IWaveTemplateService, WaveTemplateService>();
            services.AddScoped<IBillingPayStatementRepository, BillingPayStatementRepository>();
            services.AddScoped<IBillingRecStatementRepository, BillingRecStatementRepository>();
            services.AddScoped<Common.Repository.IConsumablesMatchRuleDetailRepository, Common.Repository.ConsumablesMatchRuleDetailRepository>();
            services.AddScoped<Common.Repository.IConsumablesMatchRuleRepository, Common.Repository.ConsumablesMatchRuleRepository>();
            services.AddScoped<Common.Repository.IConsumablesMatchRuleSettingRepository, Common.Repository.ConsumablesMatchRuleSettingRepository>();
            services.AddScoped<IConsumablesMatchRuleService, ConsumablesMatchRuleService>();
            services.AddScoped<IConsumablesMatchRuleRelatedData, CacheConsumablesMatchRuleRelatedData>();
            services.AddScoped<IRoadOrderService, RoadOrderService>();
            services.AddScoped<IConsumablesHistoryService, ConsumablesHistoryService>();
            services.AddScoped<Consumables.ConsumablesGenerate.IConsumablesGenerateFactory, Consumables.ConsumablesGenerate.ConsumablesGenerateFactory>();
            services.AddScoped<Consumables.IGenerateConsumablesHistoryProcessor, Consumables.GenerateConsumablesHistoryProcessor>();
            // The only consumables generator registered, for outbound.
            services.AddScoped<Consumables.ConsumablesGenerate.IConsumablesGenerate, Consumables.ConsumablesGenerate.OutboundConsumablesGenerate>();
            services.AddScoped<ICacheDataInsulateRelatedData, CacheDataInsulateRelatedData>();
            services.AddScoped<IDataInsulateServiceNew, DataInsulateServiceNew>();
            services.AddScoped<IDestinationLocRuleRelatedData, DestinationLocRuleRelatedData>();
            services.AddScoped<IDestinationLocRuleProcessService, DestinationLocRuleProcessService>();
            services.AddScoped<Common.Repository.IDestinationLocRuleRepository, Common.Repository.DestinationLocRuleRepository>();
            services.AddScoped<Common.Repository.IDestinationLocRuleDetailRepository, Common.Repository.DestinationLocRuleDetailRepository>();
            services.AddScoped<Common.Repository.IDestinationLocRuleDetailSortRepository, Common.Repository.DestinationLocRuleDetailSortRepository>();
            services.AddScoped<IOrderChangeProcessor, OrderChangeProcessor>();
            services.AddScoped<IOrderChangeHistoryRepository, OrderChangeHistoryRepository>();
            services.AddScoped<ISlottingAdjRelatedData, CacheSlottingAdjRelatedData>();
            services.AddScoped<ISlottingAdjProcessService, SlottingAdjProcessService>();
            services.AddScoped<ISlottingAdjRepository, SlottingAdjRepository>();
            services.AddScoped<ISlottingAdjDetailRepository, SlottingAdjDetailRepository>();
            services.AddScoped<ISlottingAdjStatusRepository, SlottingAdjStatusRepository>();
            services.AddScoped<Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjRepository, Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.SkuPieceLocOptimizeAdjRepository>();
            services.AddScoped<Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.IReplenishmentSettingAdjRepository, Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.ReplenishmentSettingAdjRepository>();
            services.AddScoped<Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjDetailRepository, Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.SkuPieceLocOptimizeAdjDetailRepository>();
            services.AddScoped<Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjStsRepository, Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj.SkuPieceLocOptimizeAdjStsRepository>();
            // The concrete cache sits next to the interface-mapped
            // SkuPieceLocOptimizeAdjRelatedData. Each resolves to its own registration.
            services.AddScoped<CacheSkuPieceLocOptimizeAdjRelatedData>();
            services.AddScoped<ISkuPieceLocOptimizeAdjRelatedData, SkuPieceLocOptimizeAdjRelatedData>();
            services.AddScoped<ISkuPieceLocOptimizeAdjService, SkuPieceLocOptimizeAdjService>();
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessorFactory, SkuPieceLocOptimizeAdjFlowProcessorFactory>();
            services.AddScoped<ISkuPieceLocOptimizeAdjProcessor, SkuPieceLocOptimizeAdjProcessor>();
            services.AddScoped<ISlottingDataProvide, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.SlottingProcessor>();
            // Flow processors for SKU piece location optimisation are named by
            // SkuPieceLocOptimizeAdjStatus.
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessor, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.ReplenishmentSettingAdjProcessor>(SkuPieceLocOptimizeAdjStatus.Adj.ToString());
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessor, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.PutDownMoveProcessor>(SkuPieceLocOptimizeAdjStatus.PutDownMove.ToString());
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessor, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.PutawayMoveProcessor>(SkuPieceLocOptimizeAdjStatus.PutawayMove.ToString());
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessor, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.AnalysisProcessor>(SkuPieceLocOptimizeAdjStatus.Analysis.ToString());
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessor, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.AdjProcessor>(SkuPieceLocOptimizeAdjStatus.Adj.ToString());
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessor, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.ClosedProcessor>(SkuPieceLocOptimizeAdjStatus.Closed.ToString());
            services.AddScoped<ISkuPieceLocOptimizeAdjFlowProcessor, Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Flow.ReplenishmentSettingAdjProcessor>(SkuPieceLocOptimizeAdjStatus.ReplenishmentSettingAdj.ToString());
            services.AddScoped<AnalysisOptimize.SkuOutboundAnalysis.ISkuOutboundAnalysisService, AnalysisOptimize.SkuOutboundAnalysis.SkuOutboundAnalysisService>();
            services.AddScoped<ISkuOutboundAnalysisRelatedData, SkuOutboundAnalysisRelatedData>();
            services.AddScoped<Common.Repository.IShippingEquipmentDetailRepository, Common.Repository.Imp.ShippingEquipmentDetailRepository>();
            services.AddScoped<IShippingEquipmentDetailService, ShippingEquipmentDetailService>();
            services.AddScoped<Common.Repository.ICustomizedFunctionRepository, Common.Repository.Imp.CustomizedFunctionRepository>();
            services.AddScoped<Common.Repository.IVinventoryRepository, Common.Repository.Imp.VinventoryRepository>();
            // A scoped health check, so each check opens its own scope for database access.
            services.AddScoped<Quantum.Framework.Core.NetCore.HealthCheck.IPoolDatabaseHealthCheck, SCM.WMS7.Service.HealthCheck.PoolDatabaseHealthCheck>();
            services.AddScoped<ICacheInvCompareRelatedData, CacheInvCompareRelatedData>();
            services.AddScoped<IBomValidationRuleService, BomValidationRuleService>();
            services.AddScoped<ICustomDataSourceRelatedData, CustomDataSourceRelatedData>();
            services.AddScoped<ICustomDataSourceService, CustomDataSourceService>();
            services.AddScoped<Common.Repository.ICustomDataSourceRepository, Common.Repository.CustomDataSourceRepository>();
            // Request-carrying DTO objects are scoped so every component in a request sees the
            // same instance.
            services.AddScoped<ExecuteDeviceTaskRequestDTO>();
            services.AddScoped<LocationVolumeCacheData>();
            services.AddScoped<PutawayWorkBenchs.IPutawayWorkBenchsService, PutawayWorkBenchs.PutawayWorkBenchsService>();
            services.AddScoped<AnalysisOptimize.WhKPI.Rule.IWhKPIRuleService, AnalysisOptimize.WhKPI.Rule.WhKPIRuleService>();
            services.AddScoped<AnalysisOptimize.WhKPI.Analysis.IWhKPIAnalysisProcessor, AnalysisOptimize.WhKPI.Analysis.WhKPIAnalysisProcessor>();
            services.AddScoped<IMatchTimelinessDetailProcessor, MatchTimelinessDetailProcessor>();
            services.AddScoped<IGenerateKPIDataFactory, GenerateKPIDataFactory>();
            services.AddScoped<IDataSourceRepositoryFactory, DataSourceRepositoryFactory>();
            services.AddScoped<ICalculateScoreFactory, CalculateScoreFactory>();
#if CANNOT_COMPILE // no class implements ICalculateDeductionScoreFatory (nor ICalculateDeductionScore)
            services.AddScoped<ICalculateDeductionScoreFatory, CalculateDeductionScoreFatory>();
#endif
            services.AddScoped<ICalculateResultProcessor, CalculateResultProcessor>();
            services.AddScoped<ICalculateOperatorProcessor, CalculateOperatorProcessor>();
            services.AddScoped<IInvCountAccuracyFactory, InvCountAccuracyFactory>();
            services.AddScoped<ITimelinessFactory, TimelinessFactory>();
            services.AddScoped<AnalysisOptimize.WhKPI.Rule.IWhKPIRuleService, AnalysisOptimize.WhKPI.Rule.WhKPIRuleService>();
            services.AddScoped<IWhKPIResultService, WhKPIResultService>();
            services.AddScoped<ISearchBusinessOrderQueryData, SearchBusinessOrderQueryData>();
            services.AddScoped<IProductionStockupService, ProductionStockupService>();
            services.AddScoped<IGridPortOrderCompleted, GridPortOrderCompleted>();
            services.AddScoped<IExtendConversionFieldFactory, ExtendConversionFieldFactory>();
            services.AddScoped<IWorkstationAssignmentRuleRelatedData, WorkstationAssignmentRuleRelatedData>();
            services.AddScoped<IExtendThirdPartyProcessor, ExtendThirdPartyProcessor>();
            services.AddScoped<IGridPortOrderDataProcessor, GridPortOrderDataProcessor>();
#if CANNOT_COMPILE // no class implements IPutawayTaskDetailWorkbenchService
            services.AddScoped<IPutawayTaskDetailWorkbenchService, PutawayTaskDetailWorkbenchService>();
#endif
            services.AddScoped<IAssignWorkbenchOrderDataPreLoadProcessor, AssignWorkbenchOrderDataPreLoadProcessor>();
            services.AddScoped<ILargeLanguageModelProcessor, LargeLanguageModelProcessor>();
            services.AddScoped<IJobProcessorService, JobProcessorService>();
            services.AddScoped<ITimerManager, TimerManager>();
            services.AddScoped<IGeneratePalletDataPreLoadProcessor, GeneratePalletDataPreLoadProcessor>();
            services.AddScoped<IGeneratePalletDataProcessor, GeneratePalletDataProcessor>();
            services.AddScoped<IAllocateRuleServiceNew, AllocateRuleServiceNew>();
            services.AddScoped<IRotationRuleServiceNew, RotationRuleServiceNew>();
            services.AddScoped<IComponentService, ComponentService>();
            services.AddScoped<IAllocateRuleRelatedData, CacheAllocateRuleRelatedData>();
            services.AddScoped<ICacheRotationRuleRelatedData, CacheRotationRuleRelatedData>();
            services.AddScoped<IComponentRepositoryFactory, ComponentRepositoryFactory>();
            services.AddScoped<IEarlyWarningRuleService, EarlyWarningRuleService>();
            services.AddScoped<ICacheEarlyWarningRuleRelatedData, CacheEarlyWarningRuleRelatedData>();
            // RequestInfo is per scope. Values set early in a request are visible to every
            // component resolved later in that request.
            services.AddScoped<RequestInfo>();
            services.AddScoped<IEarlyWarningAnalysisProcessor, EarlyWarningAnalysisProcessor>();
            services.AddScoped<IEarlyWarningProcessor, EarlyWarningProcessor>();
            services.AddScoped<IEarlyWarningNoticeProcessor, EarlyWarningNoticeProcessor>();
            services.AddScoped<IComponentRelationDataProvide, ComponentRelationDataProvide>();
            services.AddScoped<IPutawayWorkbenchService, PutawayWorkbenchService>();
            services.AddScoped<IReplenishmentWorkbenchService, ReplenishmentWorkbenchService>();
            services.AddScoped<IPickAndSowingWorkbenchService, PickAndSowingWorkbenchService>();
            services.AddScoped<IDataSourceFactory, DataSourceFactory>();
            services.AddScoped<IDataMappingFactory, DataMappingFactory>();
            services.AddScoped<IAssignWorkbenchProcessor, AssignWorkbenchProcessor>();
            services.AddScoped<IStrategyFacade, StrategyFacade>();
            services.AddScoped<ITaskDimensionFactory, TaskDimensionFactory>();
            services.AddScoped<ITaskFilterFactory, TaskFilterFactory>();
            services.AddScoped<ITaskDataProviderFactory, TaskDataProviderFactory>();
            services.AddScoped<IWorkbenchServiceFactory, WorkbenchServiceFactory>();
            // Workbench strategies, dimensions and filters are registered by concrete type, so the
            // factories resolve them by class.
            services.AddScoped<Common.Workbench.Assign.Strategy.EquMaxTaskCountStrategy>();
            services.AddScoped<SigleTaskDimension>();
            services.AddScoped<PutawayTaskLocGroupTaskDimension>();
            services.AddScoped<ReplenishmentToLocGroupTaskDimension>();
            services.AddScoped<NullTaskFilter>();
            services.AddScoped<PutawayTaskLocGroupTaskFilter>();
            services.AddScoped<ReplenishmentToLocGroupTaskFilter>();
            services.AddScoped<ConfigureTaskDataProvider>();
            // Workbench assignment modes are named by the ordinal code of
            // WorkBenchTaskAssignmentWay.
            services.AddScoped<Common.Workbench.Assign.TaskAssignMode.ITaskAssignMode, Common.Workbench.Assign.TaskAssignMode.EmptyTaskAssignMode>(EnumExtensions.OrdinalCode(WorkBenchTaskAssignmentWay.Empty));
            services.AddScoped<Common.Workbench.Assign.TaskAssignMode.ITaskAssignMode, Common.Workbench.Assign.TaskAssignMode.SkuSimilarityTaskAssignMode>(EnumExtensions.OrdinalCode(WorkBenchTaskAssignmentWay.SkuSimilarity));
            services.AddScoped<IWaveTemplateFunctionFactory, WaveTemplateFunctionFactory>();
            services.AddScoped<IOrderSkuSimilarity, DefaultOrderSkuSimilarity>();
            // Business function data collection resolves to the Dummy factory.
            services.AddScoped<IBusinessFunctionDataCollectFactory, DummyBusinessFunctionDataCollectFactory>();
            services.AddScoped<ISimulateResult, DefaultSimulateResult>();
            services.AddScoped<IWaveTemplateSimulateResult, WaveTemplateSimulateResult>();
            services.AddScoped<ISimulateFunctionResultFactory, SimulateFunctionResultFactory>();
            services.AddScoped<IWaveTemplateSimulateResultProcess, WaveTemplateSimulateResultProcess>();
            services.AddScoped<IInvUsedService, InvUsedService>();
            services.AddScoped<ISkuRuleProvide, SkuRuleProvide>();
            services.AddScoped<IAllocateDataProcessorByRule, DefaultAllocateDataProcessorByRule>();
            services.AddScoped<IAllocateDataProcessorByInv, DefaultAllocateDataProcessorByInv>();
            services.AddScoped<IGenerateSpdBuilder, DefaultGenerateSpdBuilder>();

            #region 员工考勤
            services.AddScoped<IService.IPersonDuty.IPlatformService, PersonDuty.PlatformService>();
            services.AddScoped<IService.IPersonDuty.IWorkGroupService, PersonDuty.WorkGroupService>();
            services.AddScoped<IService.IPersonDuty.IWorkShiftService, PersonDuty.WorkShiftService>();
            services.AddScoped<IService.IPersonDuty.IPersonProductivityService, PersonDuty.PersonProductivityService>();
            #endregion

            // The idempotency factory is scoped, so anything it caches is per request unless it
            // stores data elsewhere.
            services.AddScoped<IIdempotentFactory, IdempotentFactory>();

            // Adds a Slotting-named flow processor that is the scoped ISlottingDataProvide
            // instance from the SlottingProcessor registration. The step lookup and the slotting
            // data interface share one object.
            services.Register<ISkuPieceLocOptimizeAdjFlowProcessor>(context => context.Resolve<ISlottingDataProvide>() as ISkuPieceLocOptimizeAdjFlowProcessor).Named<ISkuPieceLocOptimizeAdjFlowProcessor>(SkuPieceLocOptimizeAdjStatus.Slotting.ToString());
            // ILoadOrderRelatedData is served by the concrete CacheLoadOrderRelatedData registered
            // earlier, so both lookups return the same scoped cache.
            services.Register<ILoadOrderRelatedData>(ctx => ctx.Resolve<CacheLoadOrderRelatedData>());
        }
    }
}
