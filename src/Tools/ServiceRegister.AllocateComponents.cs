/*
 * Registers the outbound allocation rule engine in the Autofac container. This covers pre/post,
 * control, filter, sort, condition and inventory group strategies, their modes, the factories that
 * hand them out, the flow manager, the component processors and the per-scope allocation state.
 * Most services are scoped, so everything resolved within one scope shares a single instance of
 * each. The component processors are transient and all share one interface, so they are told apart
 * by key. The ServiceRegister part shown here adds only a parameterless constructor.
 */
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Framework;
using Quantum.Framework.Core.Extensions;
using SCM.WMS7.Service.Inv.SummaryInv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute;
using AllocateFilter = SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Filter;
using AllocateSort = SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort;
using FilterStrategy = SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy;
using SortStrategy = SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy;

namespace SCM.WMS7.Service.Tools
{
    public partial class ServiceRegister : IQuantumAdvancedServcieRegister
    {
        public ServiceRegister()
        {
        }

    }

    /// <summary>
    /// WMS业务注册
    /// </summary>
    public class ServiceRegister2 : IQuantumAdvancedServcieRegister
    {
        public void ConfigureContainer(ContainerBuilder services,  IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            // Two different ReceivingProcessor classes from separate namespaces are registered.
            // UsingConstructor makes Autofac build each one through the constructor that takes
            // IWmsWorkContext, even if other constructors exist. No lifetime is given, so
            // Autofac's default of a new instance per dependency applies.
            services.RegisterType<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor>().UsingConstructor(typeof(IWmsWorkContext));
            services.RegisterType<SCM.WMS7.Service.Common.Processor.ReceivingProcessor>().UsingConstructor(typeof(IWmsWorkContext));

            services.AddScoped<ISummaryInvProcessor, SummaryInvProcessor>();

            #region 预操作后操作

            // These strategies and modes are registered as their own concrete types rather than
            // behind an interface, so anything that needs them must request the concrete class.
            services.AddScoped<NullPostStrategy>(); //预操作后操作-空后续操作
            services.AddScoped<SplitToCaseStrategy>();    //预操作后操作-拆分子商品
            services.AddScoped<UpdateOrderQtyStrategy>(); //预操作后操作-直接修改订单行数量

            services.AddScoped<CustomizedProcPostMode>();  //预操作后操作-自定义存储
            services.AddScoped<ConfigurePostMode>();
            services.AddScoped<CallApiPostMode>();

            // Each factory is scoped, so a factory and the strategies it resolves live for the
            // same scope.
            services.AddScoped<IPostStrategyFactory, PostStrategyFactory>();
            services.AddScoped<IPostModeFactory, PostModeFactory>();

            #endregion


            #region 分配控制
            services.AddScoped<NormalAllocateControl>(); //正常分配
            services.AddScoped<IAllocateControlFactory, AllocateControlFactory>();
            #endregion

            #region 分配策略

            services.AddScoped<IAllocateStrategyFactory, AllocateStrategyFactory>();

            #endregion

            #region 过滤策略

            // The alias is needed because the filter component namespace also declares an
            // IFilterStrategyFactory; both are registered separately, the second one further down.
            services.AddScoped<AllocateFilter.IFilterStrategyFactory, AllocateFilter.FilterStrategyFactory>();

            #endregion

            #region 排序策略

            // As with filters, the alias keeps this sort factory apart from the sort component's
            // ISortStrategyFactory registered below.
            services.AddScoped<AllocateSort.ISortStrategyFactory, AllocateSort.SortStrategyFactory>(); 
            #endregion

            #region 分配范围节点

            services.AddScoped<IAllocateInvGroupFactory, AllocateInvGroupFactory>();
            #endregion

            #region 条件组件节点策略

            services.AddScoped<IConditionStrategyFactory, ConditionStrategyFactory>();
            #endregion

            #region 条件组件节点方式
            services.AddScoped<IConditionModeFactory, ConditionModeFactory>();

            #endregion

            #region 过滤组件节点
            // Only the empty inventory group is registered as a concrete type here; other
            // inventory groups come through InvGroupFactory.
            services.AddScoped<EmptyInvGroup>();  //空库存
            services.AddScoped<IInvGroupFactory, InvGroupFactory>();

            #endregion

            #region 过滤组件节点过滤器
            // This is the filter component's own IFilterStrategyFactory, distinct from the
            // allocate filter factory registered above.
            services.AddScoped<FilterStrategy.IFilterStrategyFactory, FilterStrategy.FilterStrategyFactory>();
            #endregion

            #region 过滤组件节点方式
            services.AddScoped<CustomizedProcFilterMode>();  //自定义存储过
            services.AddScoped<CallApiFilterMode>();   //调用程序API
            services.AddScoped<IFilterModeFactory, FilterModeFactory>(); 
            #endregion

            #region 排序组件节点策略
            // This is the sort component's ISortStrategyFactory, distinct from the allocate sort
            // factory registered above.
            services.AddScoped<SortStrategy.ISortStrategyFactory, SortStrategy.SortStrategyFactory>();

            #endregion

            #region 排序组件节点方式

            services.AddScoped<CustomizedProcSortMode>();  //自定义存储过
            services.AddScoped<CallApiSortMode>();   //调用程序API
            services.AddScoped<ISortModeFactory, SortModeFactory>();
            #endregion

            #region 单次多次执行工厂

            services.AddScoped<IMutlipleExecuteFactory, MutlipleExecuteFactory>();
            #endregion

            #region 流程管理

            // The flow manager and the allocation flow are scoped, so one allocation run within a
            // scope uses a single instance of each.
            services.AddScoped<IFlowManager, DefaultFlowManager>();
            services.AddScoped<IAllocateFlow, AllocateFlow>();

            #endregion

            #region 组件处理器


            // All six processors are registered against the same IComponentProcessor interface.
            // Each is keyed by the ordinal code of its ComponentType, and that key is the only
            // thing that distinguishes them at resolution. Being transient, every resolution gives
            // a new processor.
            services.AddTransient<IComponentProcessor, StartProcessor>(ComponentType.Start.OrdinalCode()); //Start
            services.AddTransient<IComponentProcessor, SortProcessor>(ComponentType.Sort.OrdinalCode());  //Sort 
            services.AddTransient<IComponentProcessor, FilterProcessor>(ComponentType.InvFilter.OrdinalCode()); //Filter
            services.AddTransient<IComponentProcessor, ConditionProcessor>(ComponentType.Condition.OrdinalCode()); //Condition
            services.AddTransient<IComponentProcessor, AllocateProcessor>(ComponentType.Allocate.OrdinalCode());  //Allocate
            services.AddTransient<IComponentProcessor, PrePostProcessor>(ComponentType.PrePost.OrdinalCode()); //PrePost
            services.AddScoped<IComponentProcessorFactory, ComponentProcessorFactory>();

            #endregion

            #region 容器生命周期

            // Options, info and shared calculation data are scoped, so every component resolved in
            // the same scope reads and writes the same instances during one allocation.
            services.AddScoped<AllocateOptions>();
            services.AddScoped<AllocateInfo>();
            services.AddScoped<AllocateShareData>();  //分配计算的共享数据
            #endregion
        }
    }
}
