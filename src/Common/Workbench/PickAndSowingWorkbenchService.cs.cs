/*
 * Runs a pick-and-sow workbench over orders that come from a pluggable data source. It builds
 * query conditions for orders waiting to be queued and for orders in progress on this workbench,
 * maps them to DTOs, and runs the launch, pick, cancel-pick and sowing operations.
 * SetDataSourceFactory has to run first: DataSource throws while no source is set, and dataMapping
 * is only created there. Picking splits each order's requested quantity over its pick detail lines
 * and runs a PickProcessor per order. Sowing then puts the same line quantities into the grid
 * port's open shipping container, creating one when none is open. The workbench config and the
 * in-progress order IDs are loaded lazily and then cached in fields on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataMapping;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.Message.DTO.WMSDTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WorkBench;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Workbench;
using Module = SCM.WMS7.DTO.Enum.Module;

namespace SCM.WMS7.Service.Common.Workbench
{
    public partial class PickAndSowingWorkbenchService : WorkbenchServiceBase, IPickAndSowingWorkbenchService
    {
        private readonly MessageTool messageTool;
        private readonly IWmsWorkContext workContext;
        /// <summary>
        /// Created together with dataSource in SetDataSourceFactory; GetAll fills it and GetTasks
        /// reads its Tasks afterwards.
        /// </summary>
        private IDataMapping dataMapping;
        private readonly CacheLotData lotRelatedData;

        private readonly BaseService fillService;

        protected readonly IShippingContainerServiceNew shippingContainerService;
        /// <summary>
        /// GetPickedCompleteRate, GetWaitingEnqueueOrderIds and GetProcessingOrderIds read this
        /// field directly; every other member goes through DataSource, which throws a
        /// BusinessException while it is null.
        /// </summary>
        private IDataSource dataSource;

        /// <summary>
        /// 当前工作台拣货中的订单ID列表
        /// </summary>
        private List<string> processingOrderIds;

        protected override Module Module => Module.拣货播种;

        private readonly CacheEquipmentManagementData cacheEquipment;
        /// <summary>
        /// Filled on first read of WorkBenchConfig from the equipment cache, keyed by the
        /// workbench's EQUIPMENT_CODE.
        /// </summary>
        private SortingWorkBenchConfigEditDTO workBenchConfig;

        /// <summary>
        /// Two CacheEquipmentManagementData arguments are taken: the first is kept here for config
        /// lookups and the last goes to the base class. Neither the data source nor the mapping is
        /// set here.
        /// </summary>
        public PickAndSowingWorkbenchService(CacheEquipmentManagementData cacheEquipment, MessageTool messageTool,
            IWmsWorkContext workContext, WMSCrudRepository repo, CacheLotData lotRelatedData, BaseService fillService, IShippingContainerServiceNew shippingContainerService, CacheEquipmentManagementData equipmentManagementData) : base(repo, fillService, equipmentManagementData)
        {
            this.workContext = workContext;
            this.cacheEquipment = cacheEquipment;
            this.messageTool = messageTool;
            this.lotRelatedData = lotRelatedData;
            this.fillService = fillService;
            this.shippingContainerService = shippingContainerService;
        }

        /// <summary>
        /// 查询订单拣货完成率
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public decimal GetPickedCompleteRate(string orderId)
        {
            return dataSource.GetPickedCompleteRate(orderId);
        }

        public override string TypeDescription => DataSource.OrderType.Name;

        /// <summary>
        /// 查询任务数据
        /// </summary>
        /// <returns></returns>
        public override List<string> GetWaitingEnqueueOrderIds()
        {
            // The combined base, common and order-type conditions are handed to the data source,
            // which returns the matching order IDs.
            QueryModel queryModel = BuildWaitingEnqueueConditions();
            var orderIds = dataSource.GetOrderIds(queryModel);
            return orderIds;
        }

        protected override QueryModel BuildWaitingEnqueueConditions()
        {
            // Base conditions come first and the common conditions are appended after them, so
            // both sets apply together.
            var queryModel = base.BuildWaitingEnqueueConditions();

            //公共条件
            QueryModel extQueryModel = BuildCommonConditions();
            queryModel.Items.AddRange(extQueryModel.Items);

            //指定条件
            if (!IsShippingOrder)
            {
                // For non-wave orders, only orders with something allocated qualify.
                queryModel.Items.Add(new ConditionItem { Field = "TOTAL_ALLOCATED_QTY", Method = QueryMethod.大于, Value = 0 });
            }
            else
            {
                // For wave orders, allocation is not checked; orders already picked or shipped are
                // excluded instead.
                queryModel.Items.Add(new ConditionItem
                {
                    Field = DataSource.StatusField,
                    Method = QueryMethod.NotIn,
                    Value = new[] { OrderStatus.Picked, OrderStatus.Shipped }
                });
            }
            // Cancelled and closed orders are excluded for both order types.
            queryModel.Items.Add(new ConditionItem
            {
                Field = DataSource.StatusField,
                Method = QueryMethod.NotIn,
                Value = new[] { CommonStatus.Cancelled, CommonStatus.Closed }
            });

            return queryModel;
        }

        protected override string OrderId => DataSource.OrderId;

        private bool IsShippingOrder
        {
            get
            {
                // The config value is parsed into the enum. An empty or unparsable value has no
                // value and counts as not a wave order. The result also sets IsSetOrderId on the
                // container service in Sowing.
                var pickChooseOrderType = WorkBenchConfig.PICK_CHOOSE_ORDER_TYPE.ToEnum<PickChooseOrderType>();
                if (!pickChooseOrderType.HasValue)
                {
                    return false;
                }

                return pickChooseOrderType.Value == PickChooseOrderType.波次单;
            }
        }

        public IDataSource DataSource
        {
            get
            {
                // This guard is what makes SetDataSourceFactory a precondition for almost every
                // operation.
                if (dataSource == null)
                {
                    throw new BusinessException("未指定拣货播种的数据源".R());
                }

                return dataSource;
            }
        }

        public override string OrderStatusField => DataSource.StatusField;
        public override string OrderIdField => DataSource.OrderIdField;

        /// <summary>
        /// When Options is not a PickAndSowingWorkbenchOptions, a new default instance is built on
        /// each read, so its MaxProcessingOrderQty is the type's default.
        /// </summary>
        protected PickAndSowingWorkbenchOptions PickAndSowingOptions => Options as PickAndSowingWorkbenchOptions ?? new PickAndSowingWorkbenchOptions();


        /// <summary>
        /// The lookup runs only while the field is null. If the cache returns null, the lookup
        /// repeats on the next read.
        /// </summary>
        protected SortingWorkBenchConfigEditDTO WorkBenchConfig => workBenchConfig ?? (workBenchConfig = cacheEquipment.GetPickWorkBenchConfig(workbench.EQUIPMENT_CODE));

        /// <summary>
        /// Ranks in-progress rows by status: 拣货中 is 1, 已分配未处理 is 2 and 不在通知队列 is 3. The key passed
        /// to Sort is the status field name's last underscore segment; for example, A_B_STATUS
        /// gives STATUS.
        /// </summary>
        public List<PickAndSowingWorkbenchOrderDTO> GetAll(params PickAndSowingWorkbenchStatus[] status)
        {
            QueryModel queryModel = BuildProcessingConditions(status);
            var dtos = dataMapping.ToOrderDto(queryModel);
            return Sort(dtos, new Dictionary<string, int>{
                {PickAndSowingWorkbenchStatus.拣货中.OrdinalCode(), 1},
                { PickAndSowingWorkbenchStatus.已分配未处理.OrdinalCode(),2},
                { PickAndSowingWorkbenchStatus.不在通知队列.OrdinalCode(),3}
            }, StatusField.Name.Split('_').Last());
        }

        private QueryModel BuildProcessingConditions(PickAndSowingWorkbenchStatus[] status = null)
        {
            // Completed rows are always excluded. The optional status list narrows further, and a
            // null or empty array adds no IN condition.
            var queryModel = BuildCommonConditions();
            queryModel.Items.Add(new ConditionItem
            {
                Field = StatusField.Name,
                Method = QueryMethod.NotEqualTo,
                Value = PickAndSowingWorkbenchStatus.已完成.OrdinalCode()
            });

            if (!status.IsEmpty())
            {
                queryModel.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Method = QueryMethod.IN,
                    Value = status.Select(n => n.OrdinalCode()).ToArray()
                });
            }

            if (IsIncludeNotInEnqueueTask)
            {
                // When unqueued tasks are included, two conditions on the status field carry
                // OrGroup tags made from the field name plus ",1" and ",2". The second compares
                // against an empty string.
                queryModel.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    OrGroup = StatusField.Name + ",1"
                });
                queryModel.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Value = string.Empty,
                    OrGroup = StatusField.Name + ",2"
                });
            }
            else
            {
                // Otherwise the same two conditions use NotEqualTo, one with no Value and one with
                // an empty string.
                queryModel.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Method = QueryMethod.NotEqualTo,
                });
                queryModel.Items.Add(new ConditionItem
                {
                    Field = StatusField.Name,
                    Method = QueryMethod.NotEqualTo,
                    Value = string.Empty,
                });
            }

            return queryModel;
        }

        /// <summary>
        /// 获取集货详情
        /// </summary>
        /// <param name="locGroup">集货区</param>
        /// <param name="skuId">商品Id</param>
        /// <param name="locConditions">集货区查询条件</param>
        /// <returns></returns>
        public List<OrderPickAndSowingDTO> GetDetails(string locGroup, string skuId, QueryModel locConditions = null)
        {
            // An empty location group returns an empty list before any pick query is built.
            var locs = GetLocs(locGroup);
            if (locs.Count == 0)
            {
                return new List<OrderPickAndSowingDTO>();
            }

            var orderIds = DataSource.ShippingOrderIds;
            // The pick query stays an IQueryable until ToList below, so the sku and location
            // filters run in the repository query.
            var picks = repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            if (locConditions != null)
            {
                // The extra location conditions run in memory on the location list before locIds
                // is taken, so they also narrow which pick lines are read.
                locs = locs.AsQueryable().Where(locConditions).ToList();
            }
            if (!string.IsNullOrEmpty(skuId))
            {
                picks = picks.Where(w => w.SKU_ID == skuId);
            }

            var locIds = locs.Select(n => n.LOC).ToList();
            picks = picks.Where(w => locIds.Contains(w.LOC));
            var pickarray = picks.ToList();
            if (pickarray.Count == 0)
            {
                return new List<OrderPickAndSowingDTO>();
            }
            // Each DTO covers one location, sku and tracking-field combination. For example, lines
            // for order A (3) and order B (2) with the same key give PickedQty 5 and the Sowings
            // entries A:3 and B:2.
            var groupFields = new List<string> { "LOC", "SKU_ID" };
            if (!Options.TrackingFields.IsEmpty())
            {
                groupFields.AddRange(Options.TrackingFields);
            }

            var groupFieldArr = groupFields.ToArray();
            // The rank is PK_LOGICAL_LOC read as an int, with int.MaxValue when it does not
            // convert. Location codes must be distinct, because ToDictionary throws on a duplicate
            // key.
            var locOrderDict = locs.ToDictionary(n => n.LOC, n => n.PK_LOGICAL_LOC.ToInt(int.MaxValue));
            var dtos = pickarray.GroupBy(n => n.GenerateUniqueKey(groupFieldArr)).Select(n =>
            {
                var pick = n.First();
                // The group's first line supplies the LOT registered with the lot cache, and its
                // lot attributes are then copied into the DTO by Extend.
                lotRelatedData.Register(pick.LOT);
                var loc = locs.FirstOrDefault(f => f.LOC == pick.LOC);
                var dto = new OrderPickAndSowingDTO
                {
                    OwnerId = pick.OWNER_ID,
                    SkuId = pick.SKU_ID,
                    SkuName = pick.SKU_NAME,
                    LocId = pick.LOC,
                    PickedQty = n.Sum(m => m.ALLOCATED_QTY).GetValueOrDefault(),
                    PackId = pick.PACK_ID,
                    UomId = pick.EA_UOM_ID,
                    AbSide = loc?.AB_SIDE,
                    Lot = new LotAttributeEditDTO(),
                    Sowings = n.GroupBy(m => m.SHIPPING_ORDER_ID).Select(m => new OrderPickQtyDTO
                    {
                        ShippingOrderId = m.Key,
                        PickedQty = m.Sum(k => k.ALLOCATED_QTY).GetValueOrDefault()
                    }).ToList()
                };

                dto.Lot.Extend(lotRelatedData.GetLot());
                return dto;
            }).Sort("LocId", locOrderDict)
                .ThenBy(n => n.LocId)
                .ThenBy(n=>n.SkuId)
                .ToList();
            return dtos;
        }

        /// <summary>
        /// 进行拣货播种
        /// </summary>
        public void Launch()
        {
            // The checks run in order: the order exists, it is on this workbench, its status
            // allows launch, and the processing cap is not reached. Only then does the status
            // become 拣货中.
            CheckExist();

            CheckMatchWorkbench();

            string status = GetStatus();
            CheckCanLaunch(status);

            CheckMaxProcessingQty(PickAndSowingOptions.MaxProcessingOrderQty);
            SetStatus(PickAndSowingWorkbenchStatus.拣货中.OrdinalCode());
            // Appending to the cached list lets later launches on this instance count this order
            // against the cap without reloading.
            ProcessingOrderIds.Add(OrderId);
        }

        /// <summary>
        /// 当前工作台的处理数量
        /// </summary>
        public int ProcessingQty => ProcessingOrderIds.Count;

        /// <summary>
        /// 获取拣货中的订单列表
        /// </summary>
        /// <returns></returns>
        public List<string> ProcessingOrderIds => processingOrderIds ?? (processingOrderIds = GetProcessingOrderIds());

        private void CheckMaxProcessingQty(int maxProcessingOrderQty)
        {
            // A cap of zero or less turns the limit off.
            if (maxProcessingOrderQty <= 0)
            {
                return;
            }

            // For example, with a cap of 3 and three orders already in progress, the fourth launch
            // throws.
            if (ProcessingQty >= maxProcessingOrderQty)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}个数已达到最大值[{3}]".R(), "WORKBENCH".R(), Id, PickAndSowingWorkbenchStatus.拣货中.GetDescription(), maxProcessingOrderQty));
            }
        }

        private List<string> GetProcessingOrderIds()
        {
            QueryModel queryModel = new QueryModel();
            // Finds orders on this workbench (WORKBENCH equals Id) whose status field holds the
            // 拣货中 code.
            queryModel.Items.Add(new ConditionItem { Field = StatusField.Name, Value = PickAndSowingWorkbenchStatus.拣货中.OrdinalCode() });
            queryModel.Items.Add(new ConditionItem { Field = "WORKBENCH", Value = Id});
            return dataSource.GetOrderIds(queryModel);
        }

        private void CheckCanLaunch(string status)
        {
            // Launch is allowed only from the 已分配未处理 workbench status.
            base.CheckStatus(status, WorkbenchStatus.已分配未处理);
        }

        public override void SetOrderId(string orderId)
        {
            DataSource.SetOrderId(orderId);
        }

        protected override object GetUdf()
        {
            return DataSource.GetUdf();
        }

        protected override Type GetUdfType()
        {
            return DataSource.UdfType;
        }

        protected override string GetOrderWorkbench()
        {
            var order = DataSource.GetOrder();
            var workbenchPropertyInfo = GetWorkbenchPropertyInfo(order);
            // The order type must have a public WORKBENCH property; otherwise GetProperty returns
            // null and GetValue throws. A null value becomes an empty string through
            // Convert.ToString.
            return Convert.ToString(workbenchPropertyInfo.GetValue(order));
        }

        private PropertyInfo GetWorkbenchPropertyInfo(object order)
        {
            return order.GetType().GetProperty("WORKBENCH");
        }

        protected override string GetStatusDescription()
        {
            string status = GetStatus();
            // The code is looked up in PutawayWorkbenchStatus first, and in WorkbenchStatus only
            // when that gives no description.
            return status.ToCodeEnum<PutawayWorkbenchStatus>()?.GetDescription() ?? status.ToCodeEnum<WorkbenchStatus>()?.GetDescription();
        }

        protected override void RemoveWorkbenchFlag()
        {
            var order = DataSource.GetOrder();
            // Clears WORKBENCH through reflection, then passes the order to
            // fillService.AutoFillModelData.
            GetWorkbenchPropertyInfo(order).SetValue(order, null);
            fillService.AutoFillModelData(order);
        }

        /// <summary>
        /// 换筐
        /// </summary>
        /// <param name="sowingGridPort"></param>
        public void ChangeContainer(SowingGridPortDTO sowingGridPort)
        {
            // Only an open container (New or PartPick) on this grid port for the current order
            // qualifies; none raises a business error.
            var oldContainer = GetSowingConatiner(sowingGridPort.GridPortId);
            CheckContainerExist(oldContainer);
            shippingContainerService.Init(oldContainer);
            // The old container is picked before the copy is made. CopyGenerate reads from the
            // service's current container, so it must run before Create switches the service to
            // the new one.
            shippingContainerService.Pick();

            // The copy carries the old container's UDF18 shipping order ID and gets the new LPN
            // from the request.
            CreateContainer(shippingContainerService.CopyGenerate(GenerateContainerUdf(sowingGridPort.GridPortId, shippingContainerService.Order.SCONTAINER_UDF18)), sowingGridPort.ContainerLpnNo);
        }

        private void CheckContainerExist(shipping_container containser)
        {
            if (containser == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]还未绑定容器".R(), TypeDescription.R(), OrderId));
            }
        }

        protected UDFSettingDTO GenerateContainerUdf(string gridPortId, string shippingOrderId)
        {
            // These UDFs are what GetSowingConatiner (UDF20 and UDF19) and
            // SearchContainerByOrderId (UDF20) search on. UDF20 holds the workbench order, UDF19
            // the grid port and UDF18 the shipping order.
            return new UDFSettingDTO
            {
                UDF20 = OrderId,
                UDF19 = gridPortId,
                UDF18 = shippingOrderId
            };
        }

        protected shipping_container CreateContainer(ShippingContainerEditDTO dto, string lpnNo)
        {
            // The LPN is set on the DTO before Create. The service is then left holding the new
            // container, which is returned.
            dto.LPN_NO = lpnNo;
            shippingContainerService.Create(dto);
            return shippingContainerService.Order;
        }

        protected shipping_container GetSowingConatiner(string gridPortId)
        {
            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem
            {
                Field = "SCONTAINER_UDF20",
                Value = OrderId
            });
            queryModel.Items.Add(new ConditionItem
            {
                Field = "SCONTAINER_UDF19",
                Value = gridPortId
            });
            queryModel.Items.Add(new ConditionItem
            {
                Field = "STATUS",
                Method = QueryMethod.IN,
                Value = new[]
                {
                    ShippingContainerStatus.New,
                    ShippingContainerStatus.PartPick,
                }
            });
            // With a page size of 1, only the first open container matching the order and grid
            // port is returned, or null when there is none.
            var searchParameters = new SearchParameters { PageInfo = { PageSize = 1 }, QueryModel = queryModel };
            return shippingContainerService.Search(searchParameters).FirstOrDefault();
        }

        /// <summary>
        /// 播种前拣货
        /// </summary>
        /// <param name="skuPickInfo">商品信息</param>
        /// <param name="orderPicks">拣货数据</param>
        /// <param name="cancelPicks">取消拣货数量</param>
        /// <returns>拣货命中订单</returns>
        public List<string> Pick(SkuPickDTO skuPickInfo, List<OrderPickQtyDTO> orderPicks, List<OrderPickQtyDTO> cancelPicks)
        {
            CheckExist();
            CheckMatchWorkbench();
            // An unset or unparsable PICK_CHOOSE_MODEL passes this check.
            CheckPickChooseModel(SortingPickChooseModel.PickOnly, SortingPickChooseModel.PickThenSowing);
            CheckCanPickAndSowing();
            // Union removes duplicate IDs, so an order listed both to pick and to cancel appears
            // once in the result and in the pick query.
            var orderIds = orderPicks.Select(n => n.ShippingOrderId).Union(cancelPicks.Select(n => n.ShippingOrderId)).ToList();
            // The pick lines are loaded once and used for both picking and cancelling.
            var picks = GetPicks(skuPickInfo, orderIds);
            Pick(orderPicks, picks);
            CancelPick(cancelPicks, picks);
            return orderIds;
        }

        private void CheckPickChooseModel(params SortingPickChooseModel[] pickChooseModels)
        {
            // The check throws only when the configured model parses and is not in the allowed
            // list.
            var pickChooseModel = WorkBenchConfig.PICK_CHOOSE_MODEL.ToEnum<SortingPickChooseModel>();
            if (pickChooseModel.HasValue && !pickChooseModel.Value.IsIn(pickChooseModels))
            {
                var plainPickChooseModel = pickChooseModels.Select(s => s.GetDescription().R()).ToList();
                throw new BusinessException(string.Format("{0}:非{1}不允许操作".R(), "PICK_CHOOSE_MODEL".R(), plainPickChooseModel.Plain(100)));
            }
        }

        /// <summary>
        /// 拣货播种
        /// </summary>
        /// <param name="skuPickInfo">商品信息</param>
        /// <param name="gridPortSowings">播种格口拣货数据</param>
        /// <param name="cancelPicks">取消拣货数量</param>
        /// <param name="containerLpnNo">容器条码</param>
        public List<string> PickAndSowing(SkuPickDTO skuPickInfo, List<OrderSowingGridPortDTO> gridPortSowings, List<OrderPickQtyDTO> cancelPicks, string containerLpnNo = null)
        {
            CheckExist();
            CheckMatchWorkbench();
            CheckPickChooseModel(SortingPickChooseModel.PickAndSowing);
            CheckCanPickAndSowing();
            // Port infos from all grid ports are flattened into one list. CalculateProcessData
            // rejects a repeated order ID, so each order may appear on only one port per call.
            var pickNotInSowings = gridPortSowings.SelectMany(n => n.PortSowingInfos).ToList();
            var orderIds = pickNotInSowings.Select(n => n.ShippingOrderId).Union(cancelPicks.Select(n => n.ShippingOrderId)).ToList();
            var picks = GetPicks(skuPickInfo, orderIds);
            var pickProcessData = Pick(pickNotInSowings, picks);
            // Sowing gets the exact line quantities that Pick consumed, so the containers receive
            // what was picked.
            Sowing(gridPortSowings, pickProcessData);


            CancelPick(cancelPicks, picks);
            SavePickMessage(orderIds, SortingPickChooseModel.PickAndSowing);
            return orderIds;
        }

        private void SavePickMessage(List<string> orderIds, SortingPickChooseModel pickChooseModel)
        {
            // The event code is registered before the log is saved; the message carries the order
            // IDs, the warehouse gid and the model code.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_WORK_BENCH_PICK);
            messageTool.SaveStandardPostEventLog(new WorkbenchPickMessageDTO
            {
                ShippingOrderIds = orderIds,
                whgid = workContext.GetWhGid(),
                Model = pickChooseModel.Code()
            });
        }

        private void Sowing(List<OrderSowingGridPortDTO> gridPortSowings, Dictionary<shipping_pick_detail, decimal> pickProcessData)
        {
            shippingContainerService.SetOptions(new ShippingContainerOptions
            {
                IsSetOrderId = IsShippingOrder
            });
            foreach (var orderSowingGrid in gridPortSowings)
            {
                var sowingOrderIds = orderSowingGrid.PortSowingInfos.Select(n => n.ShippingOrderId).ToList();
                var container = GetSowingConatiner(orderSowingGrid.GridPortId);
                if (container == null)
                {
                    // A port with no open container gets a new one keyed to its first order. First
                    // throws when the port has no sowing infos.
                    var orderId = orderSowingGrid.PortSowingInfos.First().ShippingOrderId;
                    container = CreateContainer(shippingContainerService.Generate(orderId, GenerateContainerUdf(orderSowingGrid.GridPortId, orderId), ShippingContainerCreateMode.Manual), orderSowingGrid.ContainerLpnNo);
                }

                shippingContainerService.Init(container);
                // Only the picked lines of this port's orders go into its container. For example,
                // if port P1 lists orders A and B, the lines picked for C stay out of it.
                shippingContainerService.AddDetails(pickProcessData.Where(n => sowingOrderIds.Contains(n.Key.SHIPPING_ORDER_ID)).ToDictionary(n => n.Key, n => n.Value));
                shippingContainerService.PartPick();

            }
        }

        private void CheckCanPickAndSowing()
        {
            CheckStatus(PickAndSowingWorkbenchStatus.拣货中);
        }

        protected void CheckStatus(params PickAndSowingWorkbenchStatus[] validStatus)
        {
            // A status code that does not parse fails the check, just as a status outside the list
            // does. The error lists the allowed descriptions separated by commas.
            var currentStatus = GetStatus().ToCodeEnum<PickAndSowingWorkbenchStatus>();
            if (!currentStatus.HasValue || !currentStatus.Value.IsIn(validStatus))
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不是{4}".R(), TypeDescription.R(), OrderId, "执行状态".R(), GetStatusDescription(), validStatus.Select(n => n.GetDescription()).Plain(separator: ",")));
            }
        }

        private void CheckToLocEmpty(string toLoc)
        {
            // Null, empty and whitespace-only locations raise the Outbound_001110 message.
            if (string.IsNullOrWhiteSpace(toLoc))
            {
                throw new BusinessException("Outbound_001110".R());
            }
        }

        private Dictionary<shipping_pick_detail, decimal> CalculateProcessData(string operDesc, List<shipping_pick_detail> picks, List<OrderPickQtyDTO> data)
        {
            CheckOrderUnqiue(operDesc, data);
            var pickProcessData = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var operDto in data)
            {
                var orderPicks = picks.Where(n => n.SHIPPING_ORDER_ID == operDto.ShippingOrderId).ToList();
                // The enough-check runs first, so the loop can always cover the full request.
                CheckPickEnough(operDesc, operDto.ShippingOrderId, orderPicks, operDto.PickedQty);
                // Requested quantity is taken from the lines in list order. For example, asking 5
                // from lines allocated 3 and 4 gives 3 and 2. Lines with zero or no allocation are
                // skipped.
                var remainQty = operDto.PickedQty;
                foreach (shipping_pick_detail pick in orderPicks)
                {
                    if (remainQty <= decimal.Zero)
                    {
                        break;
                    }

                    var dealQty = Math.Min(pick.ALLOCATED_QTY.GetValueOrDefault(), remainQty);
                    if (dealQty <= decimal.Zero)
                    {
                        continue;
                    }

                    // Order IDs are unique and each line belongs to one order, so a line is never
                    // added twice.
                    pickProcessData.Add(pick, dealQty);
                    remainQty -= dealQty;
                }
            }
            return pickProcessData;
        }

        private void CheckOrderUnqiue(string operDesc, List<OrderPickQtyDTO> data)
        {
            // For example, two entries for order A produce an error naming A.
            var duplicates = data.GroupBy(n => n.ShippingOrderId).Where(n => n.Count() > 1).Select(n => n.Key).ToList();
            if (duplicates.Count > 0)
            {
                throw new BusinessException(string.Format("{0}{1}[{2}]重复".R(), operDesc, "SHIPPING_ORDER_ID".R(), duplicates.Plain()));
            }
        }

        private void CheckPickEnough(string operDesc, string orderId, List<shipping_pick_detail> orderPicks, decimal qty)
        {
            // Missing allocations count as zero. For example, 7 available against a request of 8
            // throws.
            var uint_qty = orderPicks.Sum(n => n.ALLOCATED_QTY.GetValueOrDefault());
            if (uint_qty < qty)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]数量不足[{4}]".R(), "SHIPPING_ORDER_ID".R(), orderId, operDesc, uint_qty, qty));
            }
        }

        /// <summary>
        /// 根据任务ID获取订单ID
        /// </summary>
        /// <param name="workbenchTaskDatas"></param>
        /// <returns></returns>
        public override List<string> GetOrderIds(List<IWorkbenchTaskData> workbenchTaskDatas)
        {
            // Each task is mapped to its order ID by the data source, in the input order.
            return workbenchTaskDatas.Select(n => DataSource.GetOrderId(n)).ToList();
        }

        /// <summary>
        /// 根据订单ID获取商品ID
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public override WorkbenchOptions InitOptions(equipment_management equ)
        {
            // The status field comes from the workbench config's EXECUTE_STATUS_TAG, or is null
            // when no config is found.
            return new PickAndSowingWorkbenchOptions
            {
                StatusField = cacheEquipment.GetPickWorkBenchConfig(equ.EQUIPMENT_CODE)?.EXECUTE_STATUS_TAG,
            };
        }

        /// <summary>
        /// The data source comes from the factory (as Init'ed by the caller); none leaves DataSource unset. The orders
        /// are mapped to the workbench's rows by the data source's mapper.
        /// </summary>
        public void SetDataSourceFactory(IDataSourceFactory factory)
        {
            this.dataSource = factory?.Create();
            // The mapping is built from the source just created, so both are replaced together on
            // each call.
            this.dataMapping = workContext.Resolve<IDataMappingFactory>().Create(this.dataSource);
        }

        /// <summary>
        /// The orders' pick lines of the sku at its location, with the tracking fields equal to the
        /// sku's lot (as GetDetails groups them).
        /// </summary>
        private List<shipping_pick_detail> GetPicks(SkuPickDTO skuPickInfo, List<string> orderIds)
        {
            var picks = repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)
                && n.SKU_ID == skuPickInfo.SkuId && n.LOC == skuPickInfo.LocId).ToList();
            // Tracking filters compare string forms in memory through reflection. A null on either
            // side becomes an empty string, so null matches empty.
            foreach (var field in Options.TrackingFields ?? new List<string>())
            {
                var pickProp = typeof(shipping_pick_detail).GetProperty(field);
                var lotProp = typeof(LotAttributeEditDTO).GetProperty(field);
                if (pickProp == null || lotProp == null || skuPickInfo.Lot == null)
                {
                    continue;
                }
                var value = Convert.ToString(lotProp.GetValue(skuPickInfo.Lot));
                picks = picks.Where(n => Convert.ToString(pickProp.GetValue(n)) == value).ToList();
            }
            return picks;
        }

        /// <summary>
        /// Picks the orders' quantities from their unpicked lines, order by order; returns what each line gave.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> Pick(List<OrderPickQtyDTO> orderPicks, List<shipping_pick_detail> picks)
        {
            // Only lines still at OrderStatus.New can be picked. A PickProcessor is resolved for
            // each order with that order's lines and quantities.
            var processData = CalculateProcessData("拣货".R(), picks.Where(n => n.ORDER_STATUS_SC == OrderStatus.New).ToList(), orderPicks);
            foreach (var group in processData.GroupBy(n => n.Key.SHIPPING_ORDER_ID))
            {
                var processor = workContext.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor>();
                processor.SetRelatedData(OrderRelatedData(group.Key));
                // The application service holds the commits back (ProhibitCommit) and commits the picks with the sowing.
                processor.DisabledAutoCommit();
                processor.SetProcessData(group.ToDictionary(n => n.Key, n => n.Value));
                processor.Exceute(group.Key);
            }
            return processData;
        }

        /// <summary>
        /// Cancels the orders' quantities from their picked lines, order by order.
        /// </summary>
        private void CancelPick(List<OrderPickQtyDTO> cancelPicks, List<shipping_pick_detail> picks)
        {
            if (cancelPicks == null || cancelPicks.Count == 0)
            {
                return;
            }
            // Only lines already at OrderStatus.Picked can be cancelled.
            var processData = CalculateProcessData("取消拣货".R(), picks.Where(n => n.ORDER_STATUS_SC == OrderStatus.Picked).ToList(), cancelPicks);
            foreach (var group in processData.GroupBy(n => n.Key.SHIPPING_ORDER_ID))
            {
                var processor = workContext.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor>();
                processor.SetRelatedData(OrderRelatedData(group.Key));
                // The application service holds the commits back (ProhibitCommit) and commits the picks with the sowing.
                processor.DisabledAutoCommit();
                processor.SetProcessData(group.ToDictionary(n => n.Key, n => n.Value));
                processor.Cancel(group.Key);
            }
        }

        /// <summary>
        /// The order's data for its pick processor (the processor reads the order, lines and steps from it).
        /// </summary>
        private CacheShippingOrderRelatedData OrderRelatedData(string shippingOrderId)
        {
            var relatedData = workContext.Resolve<CacheShippingOrderRelatedData>();
            // The shipping order ID is registered before the data goes to the processor.
            relatedData.Register(shippingOrderId);
            return relatedData;
        }

        public override List<string> GetSkuIds(List<string> orderIds)
        {
            // A single order's sku list is returned as the data source gives it; several orders
            // are merged and deduplicated.
            if (orderIds.Count == 1)
            {
                return DataSource.GetSkuIds(orderIds.First());
            }

            return orderIds.SelectMany(n => DataSource.GetSkuIds(n)).Distinct().ToList();
        }

        public override List<IWorkbenchTaskData> SearchTasks(QueryModel orderQuery, PageInfo pageInfo)
        {
            var searchParameters = new SearchParameters
            {
                QueryModel = orderQuery,
                PageInfo = pageInfo
            };

            // The query and paging go straight to the data source.
            return DataSource.Search(orderQuery, pageInfo);
        }

        public override List<IWorkbenchTaskData> GetTasks(params WorkbenchStatus[] status)
        {
            // The flag stays set on the instance, so later GetAll calls also include unqueued
            // tasks.
            IsIncludeNotInEnqueueTask = true;
            // Statuses are converted by ordinal, so the two enums' ordinals must line up. GetAll's
            // DTO result is discarded, and the tasks are then read from dataMapping.
            GetAll(status.Select(n=>(PickAndSowingWorkbenchStatus)n.Ordinal()).ToArray());
            return dataMapping.Tasks.ToList();
        }

        /// <summary>
        /// 根据订单ID查询容器
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public List<shipping_container> SearchContainerByOrderId(List<string> orderIds)
        {
            // Matches containers by SCONTAINER_UDF20, where GenerateContainerUdf stores the
            // workbench order ID.
            return repo.GetByQuery<shipping_container>(s => orderIds.Contains(s.SCONTAINER_UDF20));
        }
    }
}
