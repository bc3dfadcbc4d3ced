/*
 * Requests electronic waybill numbers from carrier interfaces and builds print data for them along
 * three paths: wave pick task details, wave details (per order or per packed carton), and a plain
 * list of shipping orders. Callers first store inputs through SetWhConfig, the SetParam overloads,
 * SetWaves, SetIsWaveOrOrder or InitData, then call one of the public GetWayBillByPrint methods.
 * Each path locks a wave or an order and loads the carrier, its carrier interface (chosen per
 * order for cross-platform carriers), the orders, their owners and the print points into instance
 * fields before handling each order. An order or row with no waybill number gets a new one through
 * the shared IThreeCarrierInterfaceService, and the pick task or packing data is updated with it;
 * one that already has a number gets its print data rebuilt from stored carrier_waybill rows. The
 * two wave paths split their rows into batches that run as parallel Tasks, which read the same
 * fields and append to one result list.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CoreHelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.LockManager;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.CacheManager;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Http;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ThreeCarrierInterface;
using SCM.WebWork.CommonUtil.RuleSetExpansion;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Instances keep per-call state in fields. Setters fill those fields, the entry methods
    /// overwrite many of them while running, and the worker Tasks read them. What a call produces
    /// therefore depends on which setters ran before it.
    /// </summary>
    public class ProcessCarrierInterfaceService
    {
        /// <summary>
        /// 总处理数量
        /// </summary>
        private int _processDataCount;
        private VWavePickTaskDetailList _pickTaskModel;
        /// <summary>
        /// Repository for every read and for the shipping_udf update in SetTransactionId; this one
        /// instance is used from every worker Task.
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Supplies the EF Core context for the carrier query and commits the shipping_udf updates
        /// made in SetTransactionId.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Either passed to SetParam, filled from the current wave by SetCarrierId when empty, or
        /// taken from each order in the order-list path; it scopes the carrier, print point and
        /// carrier_waybill queries.
        /// </summary>
        private string _carrierId;
        /// <summary>
        /// Holds the order whose interface SetCarrierInterface is choosing, so that a filter
        /// failure logged by GetInterfaceIdByMulitPlat names that order.
        /// </summary>
        private string _orderId;
        /// <summary>
        /// Copied into every WayBillParam and VipShop request of the wave paths; the order-list
        /// path always passes true instead.
        /// </summary>
        private bool _isWave;
        /// <summary>
        /// When true, ProcessWaveDetailWayBillTask hands each batch to ProcessPackDetailData (one
        /// result per packing row, grouped by waybill) instead of ProcessWaveDetailData (results
        /// per order and wave detail).
        /// </summary>
        private bool _isPrintByCarton;
        private UDFSettingDTO _udfSettingDto;
        /// <summary>
        /// Filled by SetCarrier; IsCarrierPlatform reads it, so SetCarrier has to run before
        /// SetCarrierInterface and before any order is processed.
        /// </summary>
        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        /// <summary>
        /// Orders of the wave being processed, with their shipping_udf, trade partner and transport
        /// rows mapped onto them; InitData fills it from the shipping list view instead.
        /// </summary>
        private List<ShippingOrderEditDTO> _orders;
        /// <summary>
        /// Input of the pick task path. Reset clears it, so the list overload of SetParam must come
        /// after the overload that calls Reset.
        /// </summary>
        private List<VWavePickTaskDetailList> _wavePickTaskDetailList;
        /// <summary>
        /// Pick task details of the wave currently locked, which ProcessPickTaskWayBillTask splits
        /// into batches.
        /// </summary>
        private List<VWavePickTaskDetailList> _currentWavePickTaskDetailList;
        /// <summary>
        /// Packing detail rows loaded per wave by GetPackDetialList; only ProcessPackDetailData
        /// reads it.
        /// </summary>
        private List<ShippingPackingDetailQueryDTO> _packingDetails;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        /// <summary>
        /// Owners of the loaded orders; each order's owner is looked up here by SKU_OWNER_ID.
        /// </summary>
        private List<OwnerEditDTO> _owners;
        private OwnerEditDTO _owner;
        /// <summary>
        /// Work context used as a service locator, both in the constructor and to resolve
        /// CarrierApi_STO at print time.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Must be set through SetWhConfig before any entry method, because every lock reads WH_GID
        /// from it; it is also passed to the interface service and to ReviewService.
        /// </summary>
        protected WHConfigQueryDTO _whModel;
        /// <summary>
        /// The carrier's default interface, loaded from CARRIER_INTERFACE_ID; orders without an
        /// entry in orderCarrierInterfaceDic use it.
        /// </summary>
        private CarrierInterfaceEditDTO _carrierInterface;
        /// <summary>
        /// 装箱单ID
        /// </summary>
        private string _shippingPackingId;
        /// <summary>
        /// 重量
        /// </summary>
        private decimal _weightQty;
        /// <summary>
        /// pt:小票打印新增参数
        /// 打印张数
        /// </summary>
        private int _printCount;
        /// <summary>
        /// 是否更新运单条码
        /// </summary>
        private bool _isUpdate;
        /// <summary>
        /// 是否检验
        /// </summary>
        private bool _isCheck;
        /// <summary>
        /// Waves loaded by SetWaves for the wave-detail path. Reset clears it, so SetWaves must be
        /// called after the SetParam overload that calls Reset.
        /// </summary>
        private List<wave> _waves;
        /// <summary>
        /// The wave currently locked; SetCarrierId and SetPrintPoint read it.
        /// </summary>
        private wave _wave;
        /// <summary>
        /// One stateful instance that the SetParam calls configure right before each GetWayBill
        /// call; all worker Tasks of a call share it.
        /// </summary>
        private IThreeCarrierInterfaceService _iThreeCarrierInterfaceService;
        /// <summary>
        /// Used only by GetWayBillAndUpdate to write weight, carrier and waybill number back to the
        /// packing data.
        /// </summary>
        private ReviewService _reviewService;
        /// <summary>
        /// Used only by the pick task path to store the new waybill number on the pick task detail.
        /// </summary>
        private OutboundInfoService _outboundInfoService;
        /// <summary>
        /// Active WAYBILL print point details; GetPrintPointDetail attaches the first one to every
        /// result, and Reset does not clear this field.
        /// </summary>
        private List<print_point_detail> _printPoints;
        /// <summary>
        /// Input of the wave-detail path, set by the SetParam overload that takes wave details;
        /// CheckWaveDetail rejects an empty list.
        /// </summary>
        private List<WaveDetailQueryDTO> _waveDetail;
        /// <summary>
        /// In the wave paths, SetPrintPoint overwrites the value given to SetParam with the wave's
        /// print point. The value from InitData drives SetOrderPrintPoint.
        /// </summary>
        private string _printPointId;
        /// <summary>
        /// Forwarded unchanged to the interface service before each non-VipShop request.
        /// </summary>
        private bool _IsWaveOrOrder;
        /// <summary>
        /// Maps an order id to the carrier interface chosen for it when the carrier is
        /// cross-platform. It is created once per instance and is not cleared by Reset.
        /// Dictionary.Add throws ArgumentException if the same order id is added again on this
        /// instance.
        /// </summary>
        Dictionary<string,CarrierInterfaceEditDTO> orderCarrierInterfaceDic;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ProcessCarrierInterfaceService(IWmsWorkContext unity)
        {
            // Every collaborator is resolved once here and kept for the life of the instance, so
            // all calls and worker Tasks share the same repository, unit of work and interface
            // service.
            _unity = unity;
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _iThreeCarrierInterfaceService = unity.Resolve<IThreeCarrierInterfaceService>();
            _reviewService = unity.Resolve<ReviewService>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            // One dictionary per instance; SetCarrierInterface fills it across all the waves and
            // orders this instance handles.
            orderCarrierInterfaceDic = new Dictionary<string, CarrierInterfaceEditDTO>();
        }

        /// <summary>
        /// Must run before any GetWayBillByPrint method, because WH_GID from this model scopes
        /// every lock.
        /// </summary>
        public void SetWhConfig(WHConfigQueryDTO whModel)
        {
            _whModel = whModel;
        }

        /// <summary>
        /// Stores the request options and ends with Reset, which drops the carrier, interface, wave
        /// list and pick task list cached by an earlier call; set any list inputs after calling
        /// this.
        /// </summary>
        public void SetParam(string carrierId, string shippingPackingId, decimal weightQty, int printCount,
            bool isWave=true,
            bool isUpdate = true, bool isCheck = true,string printPointId=null, bool isPrintByCarton = false)
        {
            _carrierId = carrierId;
            _shippingPackingId = shippingPackingId;
            _weightQty = weightQty;
            _printCount = printCount;
            _isWave = isWave;
            _isUpdate = isUpdate;
            _isCheck = isCheck;
            _printPointId = printPointId;
            _isPrintByCarton = isPrintByCarton;
            Reset();
        }

        /// <summary>
        /// Supplies the pick task details for GetWayBillByPrintByPickTaskDetail. It must follow the
        /// other SetParam overload, because that overload's Reset would null this list.
        /// </summary>
        public void SetParam(List<VWavePickTaskDetailList> taskDetailList)
        {
            _wavePickTaskDetailList = taskDetailList;
        }

        /// <summary>
        /// Drops the cached carrier, order, owner and interface data plus the pick task and wave
        /// lists; _orders, _owners, _printPoints and orderCarrierInterfaceDic keep their values.
        /// </summary>
        private void Reset()
        {
            _udfSettingDto = null;
            _carrier = null;
            _order = null;
            _owner = null;
            _carrierInterface = null;
            _wavePickTaskDetailList = null;
            _waves = null;
        }

        /// <summary>
        /// The value is only passed on to the interface service in the two request methods.
        /// </summary>
        public void SetIsWaveOrOrder(bool IsWaveOrOrder)
        {
            _IsWaveOrOrder = IsWaveOrOrder;
        }
        /// <summary>
        /// Raises a BusinessException saying there are no wave pick tasks to process when the list
        /// is empty, before any lock is taken.
        /// </summary>
        private void CheckPickTaskDetail()
        {
            if (!_wavePickTaskDetailList.Any())
            {
                throw new BusinessException(C.R("没有需要处理的波次拣货任务"));
            }
        }

        /// <summary>
        /// Same guard for the wave-detail path; its message says there are no wave details to
        /// process.
        /// </summary>
        private void CheckWaveDetail()
        {
            if (!_waveDetail.Any())
            {
                throw new BusinessException(C.R("没有需要处理的波次明细"));
            }
        }

        /// <summary>
        /// A carrier given to SetParam wins; otherwise the wave's carrier is used. Once filled, the
        /// field is no longer empty. So in one call covering wave A (carrier X) and wave B (carrier
        /// Y) with no explicit carrier, B is also handled with X.
        /// </summary>
        private void SetCarrierId()
        {
            if (string.IsNullOrEmpty(_carrierId))
            {
                _carrierId = _wave.CARRIER_ID;
            }
        }

        /// <summary>
        /// Reads the carrier with AsNoTracking straight from the EF Core context and maps it to the
        /// DTO; every later step reads _carrier.
        /// </summary>
        private void SetCarrier()
        {
            _carrier = _unitofWork.DataContext.carriers.AsNoTracking().Where(n => n.CARRIER_ID == _carrierId).FirstOrDefault()
                .Map<carrier, CarrierEditDTO>();
        }
        /// <summary>
        /// First loads the carrier's default interface. For a cross-platform carrier, it then picks
        /// an interface for each order id through the multi-platform rules and records it in
        /// orderCarrierInterfaceDic.
        /// </summary>
        private void SetCarrierInterface(List<string> orderIds)
        {
            _carrierInterface = _crud.GetByID<carrier_interface>(_carrier.CARRIER_INTERFACE_ID).Map<carrier_interface, CarrierInterfaceEditDTO>();
            // For carriers that are not cross-platform the method stops here, leaving every order
            // on the default interface.
            if (IsCarrierPlatform)
            {
                //查询所有订单
                var orders = _crud.GetByIDs<v_shipping_list>(p => p.SHIPPING_ORDER_ID, orderIds, false);
                //查询筛选器
                var carrierExpressFilterList = _crud.GetByQuery<carrier_express_carrier_filter>(n => n.CARRIER_ID == _carrierId, true, false);
                // Only active multi-platform rows of this carrier take part. Without any, the
                // whole call fails with a BusinessException about the multi-platform setup.
                var tempMultiPlatForms = _crud.GetByQuery<multi_platform>(n => n.CARRIER_ID == _carrier.CARRIER_ID && n.IS_ACTIVE=="Y", true, false);
                if (tempMultiPlatForms.Count == 0)
                {
                    throw new BusinessException(C.R("快递多平台设置有误"));
                }
                // Each loaded order gets exactly one dictionary entry. It is the interface named
                // by the matched row's EXPRESS_INTERFACE, or the default interface when no row
                // matches or that interface id finds nothing.
                foreach (var order in orders)
                {
                    // Kept only for the log line written when a filter cannot be evaluated.
                    _orderId = order.SHIPPING_ORDER_ID;
                    var multiPlatForm = GetInterfaceIdByMulitPlat(_carrier, order, carrierExpressFilterList, tempMultiPlatForms);
                    if (multiPlatForm == null)
                    {
                        orderCarrierInterfaceDic.Add(order.SHIPPING_ORDER_ID, _carrierInterface);
                    }
                    else
                    {
                        var tempCarrierInterface =
                            _crud.GetByID<carrier_interface>(multiPlatForm.EXPRESS_INTERFACE).Map
                                <carrier_interface, CarrierInterfaceEditDTO>();
                        if (tempCarrierInterface == null)
                        {
                            orderCarrierInterfaceDic.Add(order.SHIPPING_ORDER_ID, _carrierInterface);
                        }
                        else
                        {
                            orderCarrierInterfaceDic.Add(order.SHIPPING_ORDER_ID, tempCarrierInterface);
                        }
                        
                    }
                }
            }
        }
        /// <summary>
        /// Reads the carrier's IS_CROSS_PLATFORM flag; only the exact value "Y" counts, and
        /// _carrier must already be loaded.
        /// </summary>
        private bool IsCarrierPlatform => "Y" == _carrier.IS_CROSS_PLATFORM;

        /// <summary>
        /// Returns the first multi-platform row, in EXECUTION_ORDER, whose filter rules accept the
        /// order, or null when none does. Rows are first limited to the order's
        /// SHIPPING_ORDER_SOURCE_SC. For example, rows L1 (order 2) and L2 (order 1) with that
        /// source are tried as L2 then L1, and L1 wins only if L2's rules reject the order.
        /// </summary>
        private multi_platform GetInterfaceIdByMulitPlat(CarrierEditDTO carrier, v_shipping_list order,
            List<carrier_express_carrier_filter> carrierFilterList, List<multi_platform> tempMultiPlatForms)
        {
            
            // Rows for other order sources never apply. With no row for this source the loop does
            // nothing and null is returned.
            var sortedTempMulits = tempMultiPlatForms
                .Where(x=>x.ORDER_SOURCE == order.SHIPPING_ORDER_SOURCE_SC)
                .OrderBy(z=>z.EXECUTION_ORDER).ToList();
            //  sortedTempMulits 是已经排序好的搜索范围
            var carrierExpressFilters = sortedTempMulits.Select(n => n.LINE_ID).ToList();
            // Keeps the carrier's filter rows that belong to any candidate line; the caller
            // already limited this list to the carrier.
            var carrierIds = carrierFilterList.Where(n => carrierExpressFilters.Contains(n.LINE_ID)).ToList();
            multi_platform resModel = null;
            // 循环搜索范围,以订单筛选范围的结果来决定选用哪个接口
            foreach (var item in sortedTempMulits)
            {
                // 获取指定承运商的筛选范围
                var carrierIdFilter = carrierIds.Where(n => n.CARRIER_ID == carrier.CARRIER_ID && item.LINE_ID.Equals(n.LINE_ID));
                // 如果没有就是全部
                if (carrierIds.Count == 0)
                {
                    // Reached only when none of the candidate lines has any filter row, because
                    // the test counts the rows of all candidate lines together; the first line in
                    // execution order is then chosen outright. Otherwise each line is judged by
                    // its own rules below.
                    resModel = item;
                    break;
                }
                // Turns each filter row of this line into a RuleSetValue for QtRuleSet. Operator
                // "NOTIN" becomes "NI", and LINE_ID, converted to int, is the sort key.
                var carReFilters = carrierIdFilter.Select(s => new RuleSetValue()
                {SortId = Convert.ToInt32(s.LINE_ID), FiledValue = s.FILTER_FIELD, Group = s.GROUP, Logic = s.LOGIC, Op = "NOTIN".Equals(s.OPERATOR)?"NI":s.OPERATOR,Val = s.FILTER_VALUE}).ToList();
                // The rule set becomes a where string, which is then applied in memory rather than
                // in the database.
                var whereStr = QtRuleSet.BuildSqlWhereByRule(carReFilters.ToList()).ToString();
                try
                {
                    // The string predicate runs against a one-item list holding only this order,
                    // so Any is true exactly when the order satisfies this line's rules.
                    if (new List<v_shipping_list>{order}.Where($"({whereStr})").Any())
                    {
                        resModel = item;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A rule that cannot be parsed or evaluated is logged with carrier, line and
                    // order, and the search moves on to the next line instead of failing.
                    LogEx.LogInfo($"快递多平台OrderFilter约束设置[{item.CARRIER_ID},{item.LINE_ID}有误:{_orderId},{e.Message}");
                }
            }
            // Null means no line applied; SetCarrierInterface then falls back to the default
            // interface.
            if (resModel != null)
            {
                return resModel;
            }
            return null;
        }

        /// <summary>
        /// 获取波次拣货任务面单
        /// </summary>
        /// <returns></returns>
        public List<WayBillPrintTemplateDTO> GetWayBillByPrintByPickTaskDetail()
        {
            // This list is replaced for each wave group, so after the loop it holds the results
            // produced for the last wave group processed.
            List<WayBillPrintTemplateDTO> waybillTemplateDtos = new List<WayBillPrintTemplateDTO>();
            // Fails before any query when there are no pick task details.
            CheckPickTaskDetail();
            #region 获取数据
            // All waves of the input are loaded in one query, then processed one wave group at a
            // time.
            var waveIds = _wavePickTaskDetailList.Select(n => n.WAVE_ID).Distinct().ToList();
            List<wave> waves = _crud.GetByQuery<wave>(n => waveIds.Contains(n.WAVE_ID), true, false);
            foreach (var group in _wavePickTaskDetailList.GroupBy(n => n.WAVE_ID))
            {
                var waveId = group.Key;
                // Becomes null when the wave id is not found; SetCarrierId and SetPrintPoint read
                // it next.
                _wave = waves.FirstOrDefault(n => n.WAVE_ID == waveId);
                // The lock key is the name "GetWayBillAndUpdate" plus the wave id, the same key
                // the wave-detail path uses, so both paths contend for the same wave. The lock is
                // released when the using block ends.
                using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(
                    "GetWayBillAndUpdate", waveId, null,
                    QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    // Scopes the lock to the warehouse and sets its expiry before acquiring it.
                    lockManager.SetWhId(_whModel.WH_GID);
                    lockManager.SetExpireTime(600000);
                    lockManager.Lock();
                    // The order of these calls matters. The carrier id must exist before the
                    // carrier is loaded, the print point query filters on the carrier id, and
                    // SetCarrierInterface reads _carrier.
                    SetCarrierId();
                    SetCarrier();
                    SetPrintPoint();
                    // The batching step reads this field rather than taking the group as an
                    // argument.
                    _currentWavePickTaskDetailList = group.ToList();
                    var orderIds = group.Select(s=>s.SHIPPING_ORDER_ID).Distinct().ToList();
                    SetCarrierInterface(orderIds);
                    // Order DTOs for the wave's orders, enriched below before any request is made.
                    _orders = _crud.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false)
                        .Map<List<shipping_order>, List<ShippingOrderEditDTO>>();
                    // Loaded for every wave, although only the per-carton processing reads it.
                    _packingDetails = GetPackDetialList(orderIds).Map<List<shipping_packing_detail>, List<ShippingPackingDetailQueryDTO>>();
                    var orderUdfs = _crud.GetByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
                    var tradePartners = _crud.GetByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
                    var shippingTransports = _crud.GetByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
                    // Copies each order's matching shipping_udf, trade partner and transport row
                    // onto its DTO, so these fields travel with the order to the interface
                    // service.
                    foreach (var item in _orders)
                    {
                        orderUdfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Map(item);
                        tradePartners.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Map(item);
                        shippingTransports.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Map(item);
                    }
                    // Owners come from the orders' distinct SKU_OWNER_ID values, in one query per
                    // wave.
                    var ownerIds = _orders.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
                    _owners = _crud.GetByQuery<owner>(n => ownerIds.Contains(n.SKU_OWNER_ID), true, false)
                        .Map<List<owner>, List<OwnerEditDTO>>();
                    #endregion
                    // Runs the batched waybill requests for this wave and waits for them before
                    // the lock is released.
                    waybillTemplateDtos = ProcessPickTaskWayBillTask();//处理数据

                }
            }
            return waybillTemplateDtos;
        }

        /// <summary>
        /// Takes the print point from the current wave, replacing any value set through SetParam,
        /// and loads that print point's active WAYBILL details for this carrier. When the wave has
        /// no print point, _printPoints keeps whatever an earlier wave or call loaded.
        /// </summary>
        private void SetPrintPoint()
        {
            _printPointId = _wave.PRINT_POINT_ID;
            if (!string.IsNullOrEmpty(_printPointId))
            {
                _printPoints = _crud.GetByQuery<print_point_detail>(ppd => ppd.CARRIER_ID == _carrierId && ppd.PRINT_TYPE_SC =="WAYBILL" && !string.IsNullOrEmpty(ppd.PRINT_POINT_ID) && ppd.PRINT_POINT_ID == _printPointId && ppd.IS_ACTIVE == "Y", true, false);
            }
            else if (_wave != null && !string.IsNullOrEmpty(_wave.PRINT_POINT_ID))
            {
                _printPoints = _crud.GetByQuery<print_point_detail>(ppd => ppd.CARRIER_ID == _carrierId && ppd.PRINT_TYPE_SC == "WAYBILL" && !string.IsNullOrEmpty(ppd.PRINT_POINT_ID) && ppd.PRINT_POINT_ID == _wave.PRINT_POINT_ID && ppd.IS_ACTIVE == "Y", true, false);
            }
        }
        /// <summary>
        /// Splits the current wave's pick task details into batches and processes each batch in its
        /// own Task, then waits for all of them. The thread count comes from the
        /// "LargeSalesWaybillNo" sub-module setting, with 1 passed as the default.
        /// </summary>
        private List<WayBillPrintTemplateDTO> ProcessPickTaskWayBillTask()
        {
            List<WayBillPrintTemplateDTO> wayBillPrintTempalteDtos = new List<WayBillPrintTemplateDTO>();

            int threadCount = CommonMethod.GetSubModuleThreadsCount(_unity, "LargeSalesWaybillNo", 1);
            //处理数据
            TaskContext taskContext = new TaskContext();
            //1、分配数据
            BatchProcess<VWavePickTaskDetailList> bp = new BatchProcess<VWavePickTaskDetailList>(null, _currentWavePickTaskDetailList.Count());
            //　设置要分批处理的数据
            bp.Reset(_currentWavePickTaskDetailList);
            //  将要处理的数据分批处理，放入不同的　List　中
            bp.DivideEqually(threadCount);
            //  定义 Task 数组，用以装载不同的线程体
            List<List<VWavePickTaskDetailList>> processData = new List<List<VWavePickTaskDetailList>>();

            // Drains the batches from BatchProcess. Empty batches are dropped, so the Task count
            // equals the number of non-empty batches.
            while (!bp.IsProcessEnd)
            {
                var dataList = bp.GetProcessData().ToList();
                if (dataList != null && dataList.Any())
                {
                    processData.Add(dataList);
                }
            }
            // With no batches the array is empty, WaitAll returns at once and an empty list is
            // returned.
            Task[] tasks = new Task[processData.Count];

            for (int i = 0; i < tasks.Length; i++)
            {
                var processDataList = processData[i];
                //  定义每一个线程体完成的任务
                tasks[i] = new Task((o) =>
                {
                    // Applies the context captured on the calling thread inside the worker, so
                    // each batch runs with the caller's context.
                    taskContext.SetTaskContext();
                    //处理多个子线程并行
                    wayBillPrintTempalteDtos.AddRange(ProcessData(o as List<VWavePickTaskDetailList>));

                }, processDataList);
                // 启动一个线程体
                tasks[i].Start();
            }
            // Blocks until every Task ends; an exception inside a Task comes out of WaitAll as an
            // AggregateException.
            Task.WaitAll(tasks);
            return wayBillPrintTempalteDtos;
        }


        /// <summary>
        /// 处理拣货任务数据
        /// </summary>
        /// <returns></returns>
        private List<WayBillPrintTemplateDTO> ProcessData(List<VWavePickTaskDetailList> processData) 
        {
            //orderId<分组><waveId<分组>>
            List<WayBillPrintTemplateDTO> wayBillPrintTemplateDtos = new List<WayBillPrintTemplateDTO>();
            // Waybill numbers already present on the batch's details, with nulls removed, are used
            // to load their stored carrier_waybill rows in one query.
            var waybillNos = processData.Select(n => n.WAYBILL_NO).RemoveNull().Distinct().ToList();
            var wayBillInfos = _crud.GetByQuery<carrier_waybill>(n => n.CARRIER_ID == _carrierId && waybillNos.Contains(n.WAYBILL_NO), true, false);
            // Details are grouped by order, so the order, owner, interface and platform flags are
            // resolved once per order.
            foreach (var orderGroup in processData.GroupBy(n => n.SHIPPING_ORDER_ID))//订单
            {
                // One WayBillParam per order. Its wave id, GUID, pick detail and carton number are
                // overwritten for each detail before each request.
                WayBillParam wayBillParam = new WayBillParam();
                // The interface service receives the batch size as the wave pick count, not the
                // overall total.
                wayBillParam.ProcessDataCount = processData.Count;
                wayBillParam.OrderId = orderGroup.Key;
                wayBillParam.ShippingPackingId = _shippingPackingId;
                wayBillParam.CarrierId = _carrierId;
                wayBillParam.Carrier = _carrier;
                wayBillParam.WeightQty = _weightQty;
                wayBillParam.IsWave = _isWave;
                wayBillParam.IsUpdate = _isUpdate;
                wayBillParam.IsCheck = _isCheck;
                wayBillParam.IsUpdate = _isUpdate;
                wayBillParam.Order = _orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == wayBillParam.OrderId);
                // Details whose order was not loaded produce no result entry.
                if (wayBillParam.Order != null)
                {
                    // Writes the order's transaction id to its shipping_udf row and commits,
                    // before any request is made.
                    SetTransactionId(wayBillParam.Order);
                    wayBillParam.Owner = _owners.FirstOrDefault(n => n.SKU_OWNER_ID == wayBillParam.Order?.SKU_OWNER_ID);
                    // A cross-platform carrier uses the interface chosen for this order;
                    // otherwise, or when no entry exists, the carrier's default interface is used.
                    if (IsCarrierPlatform && orderCarrierInterfaceDic != null &&
                        orderCarrierInterfaceDic.ContainsKey(orderGroup.Key))
                    {
                        wayBillParam.CarrierInterface = orderCarrierInterfaceDic[orderGroup.Key];
                    }
                    else
                    {
                        wayBillParam.CarrierInterface = _carrierInterface;
                    }
                    // These flags are fixed per order from the chosen interface's
                    // PLATFORM_INTERFACE_ID; IsVipShop also checks the interface id and the
                    // multi-platform rows. They decide how requests are sent and how results are
                    // built.
                    wayBillParam.IsKuaiDiNiao = IsKuaiDiNiao(wayBillParam.CarrierInterface);
                    wayBillParam.IsCaiNiao = IsCaiNiao(wayBillParam.CarrierInterface);
                    wayBillParam.IsDouYin = IsDouYin(wayBillParam.CarrierInterface);
                    wayBillParam.IsJD = IsJD(wayBillParam.CarrierInterface);
                    wayBillParam.IsPinDuoDuo = IsPinDuoDuo(wayBillParam.CarrierInterface);
                    wayBillParam.IsSTO = IsSTO(wayBillParam.CarrierInterface);
                    wayBillParam.IsSFGJ = IsSFGJ(wayBillParam.CarrierInterface);
                    wayBillParam.IsVipShop = IsVipShop(wayBillParam);
                    foreach (var pickTaskDetail in orderGroup)
                    {
                        wayBillParam.VWavePickTaskDetailList = pickTaskDetail;
                        // The carton number is the detail's UDF2 when set, otherwise its GUID.
                        var cartnNo = string.IsNullOrEmpty(pickTaskDetail.WAVE_PICK_TASK_DETAIL_UDF2)
                            ? pickTaskDetail.GUID
                            : pickTaskDetail.WAVE_PICK_TASK_DETAIL_UDF2;
                        wayBillParam.WaveId = pickTaskDetail.WAVE_ID;
                        wayBillParam.GUID = pickTaskDetail.GUID;
                        // Only details without a waybill number request a new one; details that
                        // already have one get their print data rebuilt.
                        if (string.IsNullOrEmpty(pickTaskDetail.WAYBILL_NO))
                        {
                            // Each copy gets its own request, with a carton number made from the
                            // base plus a counter. For example, base "C01" with a print count of 3
                            // gives C011, C012 and C013.
                            if (_printCount > 1)
                            {
                                for (int i = 1; i <= _printCount; i++)
                                {
                                    wayBillParam.CartonNo = $"{cartnNo}{i}";
                                    wayBillPrintTemplateDtos.Add(
                                        GetWayBillAndUpdateByPickTaskDetail(wayBillParam, pickTaskDetail.WAYBILL_NO));
                                }
                            }
                            else
                            {
                                wayBillParam.CartonNo = cartnNo;
                                wayBillPrintTemplateDtos.Add(
                                    GetWayBillAndUpdateByPickTaskDetail(wayBillParam, pickTaskDetail.WAYBILL_NO));
                            }
                        }
                        else
                        {
                            // For an existing waybill, the carrier interface settings are rebuilt
                            // to get report ids and STO print data without asking the carrier for
                            // a new number.
                            var process = new ProcessCarrierInterfaceSetting();
                            process.SetParam(wayBillParam.CarrierInterface,wayBillParam.Order,
                                wayBillParam.Carrier,null,wayBillParam.Owner,wayBillParam.WeightQty,
                                null,null,null,null);
                            var commonArgs = process.BuildCarrierInterfaceSetting();
                            // PrintReportID2 is preferred; PrintReportID is used only when
                            // PrintReportID2 is empty.
                            var printReportId = string.IsNullOrEmpty(commonArgs.PrintReportID2)
                                ? commonArgs.PrintReportID
                                : commonArgs.PrintReportID2;
                            // The stored template row for this waybill, or null when none was
                            // found; with null the result is not a cloud print.
                            var printTemplate = GetPrintTemplate(wayBillInfos, pickTaskDetail.WAYBILL_NO);
                            var tempWaybillPrintTemplateDto = new WayBillPrintTemplateDTO
                            {
                                WaveId = pickTaskDetail.WAVE_ID,
                                WayBillNo = pickTaskDetail.WAYBILL_NO,
                                PrintReportID = printReportId,
                                ShippingOrderId = pickTaskDetail.SHIPPING_ORDER_ID,
                                CartonNo = cartnNo,
                                PrintTemplate = printTemplate?.PRINT_TEMPLATE,
                                IsCloudPrint = !string.IsNullOrEmpty(printTemplate?.PRINT_TEMPLATE),
                                CarrierInterfaceId = wayBillParam.CarrierInterface.CARRIER_INTERFACE_ID,
                                PlatformInterfaceId = wayBillParam.CarrierInterface.PLATFORM_INTERFACE_ID,
                                IsCaiNiao = wayBillParam.IsCaiNiao,
                                IsKuaiDiNiao = wayBillParam.IsKuaiDiNiao,
                                IsDouYin = wayBillParam.IsDouYin,
                                IsPinDuoDuo = wayBillParam.IsPinDuoDuo,
                                IsJD = wayBillParam.IsJD,
                                IsYD = wayBillParam.IsYD,
                                ErrorMsg = null,
                                PrintPoint = GetPrintPointDetail(),
                                PrintTemplateUrl = printTemplate?.CW_UDF5,//打印模板CW_UDF5
                                CustomArea = printTemplate?.SUB_ORDER,
                                IsVipShop = wayBillParam.IsVipShop
                            };
                            // For STO interfaces that have print data and a configured URL, the
                            // print is sent straight to the STO API and the entry is marked as
                            // cloud printed.
                            if (wayBillParam.IsSTO && !string.IsNullOrEmpty(commonArgs.PrintData))
                            {
                                if (!string.IsNullOrEmpty(wayBillParam.CarrierInterface?.CARRIER_INTERFACE_URL))
                                {
                                    _unity.Resolve<CarrierApi_STO>().Print(commonArgs.PrintData,
                                        commonArgs.AppKey, commonArgs.AppSecret,
                                        wayBillParam.CarrierInterface.CARRIER_INTERFACE_URL);
                                    tempWaybillPrintTemplateDto.IsCloudPrint = true;
                                }
                            }

                            // VipShop entries that are not yet cloud printed ask the interface
                            // service for print data. A failure there throws rather than becoming
                            // an ErrorMsg.
                            GetPrintInfoForVipShop(tempWaybillPrintTemplateDto, printTemplate, cartnNo);
                            wayBillPrintTemplateDtos.Add(tempWaybillPrintTemplateDto);//根据电子运单结果返回结果
                        }
                    }

                }
            }
            return wayBillPrintTemplateDtos;
        }

        /// <summary>
        /// Returns the stored carrier_waybill row for this carrier and waybill number, or null when
        /// none matches.
        /// </summary>
        private carrier_waybill GetPrintTemplate(List<carrier_waybill> wayBillInfos, string waybillNo)
        {
            var wayBillInfo =
                wayBillInfos.FirstOrDefault(p => p.CARRIER_ID == _carrierId && p.WAYBILL_NO == waybillNo);
            string printTemplate = string.Empty;
            if (wayBillInfo != null)
            {
                printTemplate = wayBillInfo.PRINT_TEMPLATE;
            }
            return wayBillInfo;
        }

        /// <summary>
        /// If the order already carries a transaction id in SO_UDF23, that id becomes the current
        /// log transaction id; otherwise the current id is stored on the order. The order's
        /// shipping_udf row is then reloaded, overwritten from the DTO, updated and committed at
        /// once. This write is therefore saved even when the waybill request later fails.
        /// </summary>
        private void SetTransactionId(ShippingOrderEditDTO orderUdfModel)
        {
            if (orderUdfModel != null && !string.IsNullOrEmpty(orderUdfModel.SO_UDF23))
            {
                LogEx.SetTransactionId(orderUdfModel.SO_UDF23);
            }
            else
            {
                orderUdfModel.SO_UDF23 = LogEx.GetTransactionId();
            }

            var orderUdfInfo =
                _crud.GetByID<shipping_udf>(orderUdfModel.SHIPPING_ORDER_ID);
            orderUdfModel.Map(orderUdfInfo);
            _crud.Update( orderUdfInfo);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 获取电子运单并更新拣货任务
        /// </summary>
        private WayBillPrintTemplateDTO GetWayBillAndUpdateByPickTaskDetail(WayBillParam wayBillParam,string orderWayBillNo)
        {
            // Starts as an empty response so the variable is assigned on every path.
            CarrierInterfaceResponse carrierInterfaceResponse = new CarrierInterfaceResponse();
            Result<string> result;//返回的电子运单结果
            string wayBillNo;
            string printReportId;
            try
            {
                string templateUrl = "";
                // A standard template address is chosen for PinDuoDuo and CaiNiao interfaces and
                // passed on as UDF5; for other interfaces it stays empty.
                if (wayBillParam.IsPinDuoDuo)
                {
                    templateUrl = "https://file-link.pinduoduo.com/sdsd_std";
                }
                else if (wayBillParam.IsCaiNiao)
                {
                    templateUrl = "http://cloudprint.cainiao.com/cloudprint/template/getStandardTemplate.json?template_id=701&version=137";
                }
                // VipShop requests are configured only from a ThreeCarrierInterfaceDTO carrying
                // packing id, carton, carrier, order and weight.
                if (wayBillParam.IsVipShop)
                {
                    var threeCarrierInterfaceDto = new ThreeCarrierInterfaceDTO
                    {
                        SHIPPING_PACKING_ID = wayBillParam.ShippingPackingId,
                        CARTON_NO = wayBillParam.CartonNo,
                        CARRIER_ID = _carrier.CARRIER_ID,
                        SHIPPING_ORDER_ID = wayBillParam.OrderId,
                        CARTON_WEIGHT = _weightQty,
                        IsNotByBussinessNo = true,
                        IS_WAVE = wayBillParam.IsWave,
                    };
                    _iThreeCarrierInterfaceService.SetParam(threeCarrierInterfaceDto);
                }
                else
                {
                    // For other interfaces, these calls configure the shared service in this
                    // order, right before GetWayBill. The last call passes carton number, picked
                    // quantity, SKU name, carrier id and template address as UDF1 to UDF5.
                    _iThreeCarrierInterfaceService.SetWavePickCount(wayBillParam.ProcessDataCount,wayBillParam.VWavePickTaskDetailList,wayBillParam.Order);
                    _iThreeCarrierInterfaceService.SetParam(wayBillParam.ShippingPackingId, wayBillParam.CartonNo, wayBillParam.CarrierId, wayBillParam.OrderId, wayBillParam.WeightQty, wayBillParam.WaveId, wayBillParam.IsWave, true);
                    _iThreeCarrierInterfaceService.SetIsWaveOrOrder(_IsWaveOrOrder);
                    // The picked quantity is converted to an int string; a missing detail or
                    // quantity gives "0", because Convert.ToInt32 returns 0 for null.
                    _iThreeCarrierInterfaceService.SetParam(wayBillParam.Carrier, wayBillParam.Order, wayBillParam.Owner, wayBillParam.CarrierInterface, _whModel,
                        new UDFSettingDTO { UDF1 = wayBillParam.CartonNo ,UDF2=Convert.ToInt32(wayBillParam.VWavePickTaskDetailList?.PICKED_QTY).ToString(),UDF3=wayBillParam.VWavePickTaskDetailList?.SKU_NAME,UDF4=wayBillParam.CarrierId,UDF5=templateUrl});//UDF3:SKUNAME
                }

                var invokeTime = DateTime.Now;

                LogEx.LogInfo("面单:开始调用面单");
                // The carrier call itself; the elapsed seconds are logged after it returns.
                carrierInterfaceResponse = _iThreeCarrierInterfaceService.GetWayBill();//从快递接口获取电子运单号
                LogEx.LogInfo("面单:调用面单结束");

                LogEx.LogInfo(
                    $"面单:获取面单调用用时{(DateTime.Now - invokeTime).TotalSeconds}");
            }
            catch (Exception e)
            {
                LogEx.LogInfo("面单调用失败:"+e.Message);
                return new WayBillPrintTemplateDTO { WaveId = wayBillParam.WaveId, ErrorMsg = e.Message };
            }
            result = carrierInterfaceResponse.WayBillResult;
            var udfSettingDto = carrierInterfaceResponse.UdfSetingDto;
            // A response whose flag is false becomes an error entry carrying the interface's
            // message.
            if (!result.flag)
            {
                LogEx.LogInfo("波次单：" + wayBillParam.WaveId + "，获取电子运单失败," + result.msg);
                return new WayBillPrintTemplateDTO { WaveId = wayBillParam.WaveId, ErrorMsg = C.R("获取电子运单失败," + result.msg) };
            }
            #region 获取电子运单结果
            wayBillNo = result.data;
            printReportId = "";
            // The data may hold "waybill,report id". For example, "WB1,R7" gives waybill WB1 and
            // report R7. Without a comma the whole value is the waybill and the report id stays
            // empty, and any parts after the second are ignored.
            if (result.data.Contains(","))
            {
                string[] resultList = (result.data).Split(',');
                wayBillNo = resultList[0];
                printReportId = resultList[1];
            }
            #endregion
            // A VipShop order that already had a waybill number does not write the new number
            // back.
            var isVipShopNeedUpdate = false;
            if (wayBillParam.IsVipShop)
            {
                if (!string.IsNullOrEmpty(orderWayBillNo))
                {
                    isVipShopNeedUpdate = true;
                }
            }

            // Stores the new waybill number on the pick task detail identified by its GUID.
            if (wayBillParam.IsUpdate && !isVipShopNeedUpdate)
            {
                //根据实际交接的包裹明细更新BII_NO
                _outboundInfoService.UpdatePickTaskDetailBiiNo(wayBillParam.GUID, wayBillNo);

            }

            // CaiNiao results get an empty report id. The interface message serves as the print
            // template unless it is replaced below.
            var waybillTemp = new WayBillPrintTemplateDTO
            {
                WaveId = wayBillParam.WaveId,
                WayBillNo = wayBillNo,
                PrintReportID = wayBillParam.IsCaiNiao ? string.Empty : printReportId,
                ShippingOrderId = wayBillParam.OrderId,
                CartonNo = wayBillParam.CartonNo,
                PrintTemplate = result.msg,
                CarrierInterfaceId = carrierInterfaceResponse.CarrierInterfaceId,
                PlatformInterfaceId = wayBillParam.CarrierInterface?.PLATFORM_INTERFACE_ID,
                IsCaiNiao = wayBillParam.IsCaiNiao,
                IsKuaiDiNiao = wayBillParam.IsKuaiDiNiao,
                IsDouYin = wayBillParam.IsDouYin,
                IsPinDuoDuo = wayBillParam.IsPinDuoDuo,
                IsJD = wayBillParam.IsJD,
                IsYD = wayBillParam.IsYD,
            };
            // For JD, DouYin and "WX_VIDEO" interfaces, the response's PrintInfo is used as the
            // print template instead of the message.
            if (waybillTemp.IsJD || waybillTemp.IsDouYin || IsNeedPrintInfo(wayBillParam.CarrierInterface?.PLATFORM_INTERFACE_ID))
            {
                waybillTemp.PrintTemplate = carrierInterfaceResponse.PrintInfo;
            }
            // Cloud printing is inferred from having any print template text.
            waybillTemp.IsCloudPrint = !string.IsNullOrEmpty(waybillTemp.PrintTemplate);
            waybillTemp.ErrorMsg = null;
            waybillTemp.PrintPoint = GetPrintPointDetail();
            waybillTemp.CustomArea = carrierInterfaceResponse.CustomArea;
            waybillTemp.PrintTemplateUrl = carrierInterfaceResponse.TheMultiPlatform?.PRINTING_URL;
            return waybillTemp;
        }

        /// <summary>
        /// True only for the exact id "WX_VIDEO"; a null or empty id gives false.
        /// </summary>
        private bool IsNeedPrintInfo(string platformInterfaceId)
        {
            if (string.IsNullOrEmpty(platformInterfaceId))
            {
                return false;
            }
            return platformInterfaceId == "WX_VIDEO";
        }

        /// <summary>
        /// Input of GetWayBillByPrintByShippingOrder; unlike the first SetParam overload, this one
        /// does not call Reset.
        /// </summary>
        public void SetParam(List<WaveDetailQueryDTO> waveDetail)
        {
            _waveDetail = waveDetail;
        }

        /// <summary>
        /// Loads the waves that GetWayBillByPrintByShippingOrder looks up by id; call it after the
        /// SetParam overload that calls Reset.
        /// </summary>
        public void SetWaves(List<string> waveIds)
        {
            _waves = _crud.GetByQuery<wave>(n => waveIds.Contains(n.WAVE_ID), true, false);
        }

        /// <summary>
        /// Wave-detail path. It uses the same per-wave lock and loading as the pick task path, but
        /// waves come from SetWaves and each batch goes to per-order or per-carton processing. The
        /// returned list is replaced per wave group, so it holds the last group's results.
        /// </summary>
        public List<WayBillPrintTemplateDTO> GetWayBillByPrintByShippingOrder()
        {
            List<WayBillPrintTemplateDTO> waybillTemplateDtos = new List<WayBillPrintTemplateDTO>();
            CheckWaveDetail();
            foreach (var group in _waveDetail.GroupBy(n => n.WAVE_ID))
            {
                var waveId = group.Key;

                using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(
                    "GetWayBillAndUpdate", waveId, null,
                    QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    lockManager.SetWhId(_whModel.WH_GID);
                    lockManager.SetExpireTime(600000);
                    // The lock is acquired before the wave is looked up, so all loading below
                    // happens while the wave is locked.
                    lockManager.Lock();
                    //根据WaveId获取承运商
                    _wave = _waves.FirstOrDefault(n => n.WAVE_ID == waveId);
                    SetCarrierId();
                    SetCarrier();
                    SetPrintPoint();
                    var orderIds = group.Select(s=>s.SHIPPING_ORDER_ID).Distinct().ToList();
                    SetCarrierInterface(orderIds);
                    _orders = _crud.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false)
                        .Map<List<shipping_order>, List<ShippingOrderEditDTO>>();
                    // Read by ProcessPackDetailData when printing by carton.
                    _packingDetails = GetPackDetialList(orderIds).Map<List<shipping_packing_detail>, List<ShippingPackingDetailQueryDTO>>();
                    var orderUdfs = _crud.GetByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
                    var tradePartners = _crud.GetByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
                    var shippingTransports = _crud.GetByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
                    foreach (var item in _orders)
                    {
                        orderUdfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Map(item);
                        tradePartners.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Map(item);
                        shippingTransports.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Map(item);
                    }
                    var ownerIds = _orders.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
                    _owners = _crud.GetByQuery<owner>(n => ownerIds.Contains(n.SKU_OWNER_ID), true, false)
                        .Map<List<owner>, List<OwnerEditDTO>>();
                    // Processes the wave's details and waits for every batch before the lock is
                    // released.
                    waybillTemplateDtos = ProcessWaveDetailWayBillTask(group.ToList());//处理数据
                }
            }
            return waybillTemplateDtos;
        }

        /// <summary>
        /// Returns packing rows whose SHIPPING_ORDER_ID or CARTON_NO is one of the given ids, so a
        /// carton numbered with an order id also matches.
        /// </summary>
        public List<shipping_packing_detail> GetPackDetialList(List<string> shippingOrderIds)
        {
            return _crud.GetByQuery<shipping_packing_detail>(
                d => shippingOrderIds.Contains(d.CARTON_NO) || shippingOrderIds.Contains(d.SHIPPING_ORDER_ID), true,
                false);
        }

        /// <summary>
        /// Batches like the pick task path, but throws when given no details or when batching
        /// yields no non-empty batch. Each Task chooses per-carton or per-order processing from
        /// _isPrintByCarton.
        /// </summary>
        private List<WayBillPrintTemplateDTO> ProcessWaveDetailWayBillTask(List<WaveDetailQueryDTO> waveDetails)
        {
            if (waveDetails == null || !waveDetails.Any())
            {
                throw new Exception("waveDetails:没有符合条件的数据!");
            }
            //New定义
            List<WayBillPrintTemplateDTO> wayBillPrintTempalteDtos = new List<WayBillPrintTemplateDTO>();
            //获取配置文件并发线程

            int threadCount = CommonMethod.GetSubModuleThreadsCount(_unity, "LargeSalesWaybillNo", 1);
            //处理数据
            TaskContext taskContext = new TaskContext();
            //1、分配数据
            BatchProcess<WaveDetailQueryDTO> bp = new BatchProcess<WaveDetailQueryDTO>(null, waveDetails.Count);
            //　设置要分批处理的数据
            bp.Reset(waveDetails);
            //  将要处理的数据分批处理，放入不同的　List　中
            bp.DivideEquallyNew(threadCount);
            //  定义 Task 数组，用以装载不同的线程体
            List<List<WaveDetailQueryDTO>> processData = new List<List<WaveDetailQueryDTO>>();

            // Empty batches are dropped; if none remain, the exception below is thrown.
            while (!bp.IsProcessEnd)
            {
                var dataList = bp.GetProcessData().ToList();
                if (dataList != null && dataList.Any())
                {
                    processData.Add(dataList);
                }
            }
            if (processData.Count == 0)
            {
                throw new Exception("processReceiptInfos:没有符合条件的数据!");
            }
            Task[] tasks = new Task[processData.Count];
            for (int i = 0; i < tasks.Length; i++)
            {
                var processDataList = processData[i];
                //  定义每一个线程体完成的任务
                tasks[i] = new Task((o) =>
                {
                    taskContext.SetTaskContext();
                    //处理多个子线程并行
                    if (!_isPrintByCarton)
                    {
                        // Each batch appends its results to the one shared list when it finishes.
                        wayBillPrintTempalteDtos.AddRange(ProcessWaveDetailData(o as List<WaveDetailQueryDTO>));
                    }
                    else
                    {
                        wayBillPrintTempalteDtos.AddRange(ProcessPackDetailData(o as List<WaveDetailQueryDTO>));
                    }
                }
                    , processDataList);
                // 启动一个线程体
                tasks[i].Start();
            }
            // Exceptions raised inside a batch, including the BusinessException from
            // GetPrintInfoForVipShop, come out here wrapped in an AggregateException.
            Task.WaitAll(tasks);
            return wayBillPrintTempalteDtos;
        }
        /// <summary>
        /// True for "CAINIAO" or "CAINIAO_TP"; carrierInterface must not be null.
        /// </summary>
        private bool IsCaiNiao(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isCaiNiao = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID.IsIn("CAINIAO", "CAINIAO_TP"))
            {
                return true;
            }
            return isCaiNiao;
        }
        /// <summary>
        /// Exact, case-sensitive comparison with "kuaidi100".
        /// </summary>
        private bool IsKuaiDi100(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isKuaiDi100 = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID == ("kuaidi100"))
            {
                return true;
            }
            return isKuaiDi100;
        }

        /// <summary>
        /// Flags VipShop when the interface id equals "vipshop" in any case. For a cross-platform
        /// carrier, it also flags when any multi-platform row of the carrier has EXPRESS_INTERFACE
        /// "vipshop" in any case, whatever that row's IS_ACTIVE or order source. Every order of
        /// such a carrier is then treated as VipShop.
        /// </summary>
        private bool IsVipShop(WayBillParam wayBillParam)
        {
            var carrierInterFace = wayBillParam.CarrierInterface;
            if (carrierInterFace.CARRIER_INTERFACE_ID?.ToLower() == "vipshop")
            {
                return true;
            }

            // This branch runs one database query for each order it is asked about.
            if (wayBillParam.Carrier.IS_CROSS_PLATFORM == "Y")
            {
                return _crud.GetQueryableByQuery<multi_platform>(n =>
                    n.CARRIER_ID == wayBillParam.CarrierId && n.EXPRESS_INTERFACE.ToLower() == "vipshop", false).Any();
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive comparison with "kuaidiniao".
        /// </summary>
        private bool IsKuaiDiNiao(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isKuaiDiNiao = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID == ("kuaidiniao"))
            {
                return true;
            }
            return isKuaiDiNiao;
        }
        /// <summary>
        /// Exact, case-sensitive comparison with "DouYin".
        /// </summary>
        private bool IsDouYin(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isDouYin = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID == ("DouYin"))
            {
                return true;
            }
            return isDouYin;
        }
        /// <summary>
        /// True for any of the four listed JD ids.
        /// </summary>
        private bool IsJD(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isJD = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID.IsIn("JD", "JDWL", "JDKD", "JDWLNEW"))
            {
                return true;
            }
            return isJD;
        }

        /// <summary>
        /// Exact, case-sensitive comparison with "PinDuoDuo".
        /// </summary>
        private bool IsPinDuoDuo(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isPinDuoDuo = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID == ("PinDuoDuo"))
            {
                return true;
            }
            return isPinDuoDuo;
        }

        /// <summary>
        /// Exact comparison with "STO"; this flag enables direct printing through CarrierApi_STO
        /// for existing waybills.
        /// </summary>
        private bool IsSTO(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isSTO = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID == ("STO"))
            {
                return true;
            }
            return isSTO;
        }

        /// <summary>
        /// Exact comparison with "SFKDGJ".
        /// </summary>
        private bool IsSFGJ(CarrierInterfaceEditDTO carrierInterface)
        {
            bool isSFGJ = false;
            if (carrierInterface.PLATFORM_INTERFACE_ID == ("SFKDGJ"))
            {
                return true;
            }
            return isSFGJ;
        }
        /// <summary>
        /// 处理波次明细任务
        /// </summary>
        /// <returns></returns>
        private List<WayBillPrintTemplateDTO> ProcessWaveDetailData(List<WaveDetailQueryDTO> waveDetails)
        {
            //orderId<分组><waveId<分组>>
            List<WayBillPrintTemplateDTO> wayBillPrintTemplateDtos = new List<WayBillPrintTemplateDTO>();
            // Stored waybill rows are queried only when at least one detail has a waybill number.
            var waybillNos = waveDetails.Select(n => n.WAYBILL_NO).RemoveNull().Distinct().ToList();
            var wayBillInfos = new List<carrier_waybill>();
            if (waybillNos != null && waybillNos.Any())
            {
                wayBillInfos = _crud.GetByQuery<carrier_waybill>(n => n.CARRIER_ID == _carrierId && waybillNos.Contains(n.WAYBILL_NO), true, false);
            }
            // Details are grouped by order, and the details of each order are then handled one by
            // one below.
            foreach (var orderGroup in waveDetails.GroupBy(n => n.SHIPPING_ORDER_ID))//订单
            {
                // One parameter object per order, reused for every detail and copy of that order.
                WayBillParam wayBillParam = new WayBillParam();
                wayBillParam.OrderId = orderGroup.Key;
                wayBillParam.ShippingPackingId = _shippingPackingId;
                wayBillParam.CarrierId = _carrierId;
                wayBillParam.WeightQty = _weightQty;
                wayBillParam.IsWave = _isWave;
                wayBillParam.Carrier = _carrier;
                wayBillParam.IsUpdate = _isUpdate;
                wayBillParam.IsCheck = _isCheck;
                // A cross-platform carrier uses the interface chosen for this order; otherwise the
                // carrier's default interface is used.
                if (IsCarrierPlatform && orderCarrierInterfaceDic != null && orderCarrierInterfaceDic.ContainsKey(orderGroup.Key))
                {
                    wayBillParam.CarrierInterface = orderCarrierInterfaceDic[orderGroup.Key];
                }
                else
                {
                    wayBillParam.CarrierInterface = _carrierInterface;
                }
                // With no interface, the order yields one error entry and is skipped. WaveId has
                // not been assigned yet, so the entry carries only the message.
                if (wayBillParam.CarrierInterface == null)
                {
                    wayBillPrintTemplateDtos.Add(new WayBillPrintTemplateDTO()
                    {
                        WaveId = wayBillParam.WaveId,
                        ErrorMsg = C.R("承运商["+ _carrierId + "]未查询到快递接口,请检查!")
                    });
                    continue;
                }
                // Platform flags are derived once per order from the chosen interface.
                wayBillParam.IsKuaiDiNiao = IsKuaiDiNiao(wayBillParam.CarrierInterface);
                wayBillParam.IsKuaiDi100 = IsKuaiDi100(wayBillParam.CarrierInterface);
                wayBillParam.IsVipShop = IsVipShop(wayBillParam);
                wayBillParam.IsCaiNiao = IsCaiNiao(wayBillParam.CarrierInterface);
                wayBillParam.IsDouYin = IsDouYin(wayBillParam.CarrierInterface);
                wayBillParam.IsJD = IsJD(wayBillParam.CarrierInterface);
                wayBillParam.IsPinDuoDuo = IsPinDuoDuo(wayBillParam.CarrierInterface);
                wayBillParam.IsSTO = IsSTO(wayBillParam.CarrierInterface);
                wayBillParam.IsSFGJ = IsSFGJ(wayBillParam.CarrierInterface);
                // Orders missing from _orders produce no entries at all.
                wayBillParam.Order = _orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == wayBillParam.OrderId);
                if (wayBillParam.Order != null)
                {
                    SetTransactionId(wayBillParam.Order);
                    wayBillParam.Owner = _owners.FirstOrDefault(n => n.SKU_OWNER_ID == wayBillParam.Order.SKU_OWNER_ID);
                    foreach (var processData in orderGroup)//波次
                    {
                        wayBillParam.WaveId = processData.WAVE_ID;
                        // VipShop orders always send a new request, even when a waybill number
                        // exists; GetWayBillAndUpdate then skips writing it back.
                        if (string.IsNullOrEmpty(processData.WAYBILL_NO) || wayBillParam.IsVipShop)//如果电子运单不存在则重新申请
                        {
                            if (_printCount > 1)
                            {
                                for (int i = 1; i <= _printCount; i++)
                                {
                                    // Carton numbers are the order id plus a counter. For example,
                                    // order "SO1" with a print count of 2 gives SO11 and SO12.
                                    wayBillParam.CartonNo = string.Format("{0}{1}", wayBillParam.OrderId, i.ToString());
                                    wayBillPrintTemplateDtos.Add(GetWayBillAndUpdate(wayBillParam, processData.WAYBILL_NO));
                                }
                            }
                            else
                            {
                                // A single copy uses the order id itself as the carton number.
                                wayBillParam.CartonNo = wayBillParam.OrderId;
                                wayBillPrintTemplateDtos.Add(GetWayBillAndUpdate(wayBillParam, processData.WAYBILL_NO));
                            }
                        }
                        else
                        {
                            // For an existing waybill, the settings are rebuilt to obtain report
                            // ids and STO print data.
                            var process = new ProcessCarrierInterfaceSetting();
                            process.SetParam(wayBillParam.CarrierInterface, wayBillParam.Order,
                                wayBillParam.Carrier, null, wayBillParam.Owner, wayBillParam.WeightQty,
                                null, null, null, null);
                            var commonArgs = process.BuildCarrierInterfaceSetting();
                            var printReportId = string.IsNullOrEmpty(commonArgs.PrintReportID2)
                                ? commonArgs.PrintReportID
                                : commonArgs.PrintReportID2;
                            // When the rebuilt settings give no report id, the interface's own
                            // PRINT_REPORT_ID2, then PRINT_REPORT_ID, is used.
                            if (string.IsNullOrEmpty(printReportId))
                            {
                                printReportId = string.IsNullOrEmpty(wayBillParam.CarrierInterface?.PRINT_REPORT_ID2)
                                    ? wayBillParam.CarrierInterface?.PRINT_REPORT_ID
                                    : wayBillParam.CarrierInterface?.PRINT_REPORT_ID2;
                            }
                            // The stored template for this waybill, or null, in which case the
                            // entry is not marked as a cloud print.
                            var printTemplate = GetPrintTemplate(wayBillInfos, processData.WAYBILL_NO);
                            var tempWaybillPrintTemplateDto = new WayBillPrintTemplateDTO
                            {
                                WaveId = processData.WAVE_ID,
                                WayBillNo = processData.WAYBILL_NO,
                                PrintReportID = printReportId,
                                ShippingOrderId = processData.SHIPPING_ORDER_ID,
                                CartonNo = wayBillParam.OrderId,
                                PrintTemplate = printTemplate?.PRINT_TEMPLATE,
                                IsCloudPrint = !string.IsNullOrEmpty(printTemplate?.PRINT_TEMPLATE),
                                CarrierInterfaceId = wayBillParam.CarrierInterface.CARRIER_INTERFACE_ID,
                                PlatformInterfaceId = wayBillParam.CarrierInterface.PLATFORM_INTERFACE_ID,
                                IsCaiNiao = wayBillParam.IsCaiNiao,
                                IsKuaiDiNiao = wayBillParam.IsKuaiDiNiao,
                                IsKuaiDi100 = wayBillParam.IsKuaiDi100,
                                IsVipShop = wayBillParam.IsVipShop,
                                IsDouYin = wayBillParam.IsDouYin,
                                IsPinDuoDuo = wayBillParam.IsPinDuoDuo,
                                IsJD = wayBillParam.IsJD,
                                IsYD = wayBillParam.IsYD,
                                IsSTO = wayBillParam.IsSTO,
                                IsSFGJ = wayBillParam.IsSFGJ,
                                ErrorMsg = null,
                                PrintPoint = GetPrintPointDetail(),
                                PrintTemplateUrl = printTemplate?.CW_UDF5,//打印模板CW_UDF5
                                CustomArea = printTemplate?.SUB_ORDER
                            };

                            // Same STO direct print as the pick task path, sent when print data
                            // and an interface URL exist.
                            if (wayBillParam.IsSTO && !string.IsNullOrEmpty(commonArgs.PrintData))
                            {
                                if (!string.IsNullOrEmpty(wayBillParam.CarrierInterface?.CARRIER_INTERFACE_URL))
                                {
                                    _unity.Resolve<CarrierApi_STO>().Print(commonArgs.PrintData,
                                        commonArgs.AppSecret, commonArgs.AppKey,
                                        wayBillParam.CarrierInterface.CARRIER_INTERFACE_URL);
                                    tempWaybillPrintTemplateDto.IsCloudPrint = true;
                                }
                            }
                            //唯品会
                            GetPrintInfoForVipShop(tempWaybillPrintTemplateDto, printTemplate, GetCartonNo(wayBillParam.OrderId));
                            // One entry per wave detail of the order for an existing waybill.
                            wayBillPrintTemplateDtos.Add(tempWaybillPrintTemplateDto);//根据电子运单结果返回结果
                        }
                    }
                }
            }
            return wayBillPrintTemplateDtos;
        }
        /// <summary>
        /// 获取电子运单并更新
        /// </summary>
        private WayBillPrintTemplateDTO GetWayBillAndUpdate(WayBillParam wayBillParam, string orderWayBillNo)
        {
            // Same flow as the pick task request, with three differences: the result is written to
            // the packing data through ReviewService, only UDF1 is set, and CustomizePrintInfo is
            // also returned.
            CarrierInterfaceResponse carrierInterfaceResponse = new CarrierInterfaceResponse();
            Result<string> result;//返回的电子运单结果
            UDFSettingDTO UdfSettingDto;
            string wayBillNo;
            string printReportId;
            try
            {
                // VipShop requests are configured only from the carton and order DTO.
                if (wayBillParam.IsVipShop)
                {
                    var threeCarrierInterfaceDto = new ThreeCarrierInterfaceDTO
                    {
                        SHIPPING_PACKING_ID = wayBillParam.ShippingPackingId,
                        CARTON_NO = wayBillParam.CartonNo,
                        CARRIER_ID = _carrier.CARRIER_ID,
                        SHIPPING_ORDER_ID = wayBillParam.OrderId,
                        CARTON_WEIGHT = _weightQty,
                        IsNotByBussinessNo = true,
                        IS_WAVE = wayBillParam.IsWave,
                    };
                    _iThreeCarrierInterfaceService.SetParam(threeCarrierInterfaceDto);
                }
                else
                {
                    // The shared service is configured right before GetWayBill, with the carton
                    // number as UDF1.
                    _iThreeCarrierInterfaceService.SetParam(wayBillParam.ShippingPackingId, wayBillParam.CartonNo, wayBillParam.CarrierId, wayBillParam.OrderId, wayBillParam.WeightQty, wayBillParam.WaveId, wayBillParam.IsWave, true);
                    _iThreeCarrierInterfaceService.SetIsWaveOrOrder(_IsWaveOrOrder);
                    _iThreeCarrierInterfaceService.SetParam(wayBillParam.Carrier, wayBillParam.Order, wayBillParam.Owner, wayBillParam.CarrierInterface, _whModel,
                        new UDFSettingDTO { UDF1 = wayBillParam.CartonNo });
                }
                var invokeTime = DateTime.Now;

                LogEx.LogInfo("面单:开始调用面单");
                // The carrier call; its duration is logged.
                carrierInterfaceResponse = _iThreeCarrierInterfaceService.GetWayBill();//从快递接口获取电子运单号、打印结果，捕捉异常
                LogEx.LogInfo("面单:调用面单结束");
                LogEx.LogInfo(
                     $"面单:获取面单调用用时{(DateTime.Now - invokeTime).TotalSeconds}");
            }
            catch (Exception e)
            {
                // The full exception is logged, then it becomes an error entry instead of
                // propagating.
                LogEx.LogError(e);
                LogEx.LogInfo("面单调用失败:" + e.Message);
                return new WayBillPrintTemplateDTO { WaveId = wayBillParam.WaveId, ErrorMsg = e.Message };
            }
            result = carrierInterfaceResponse.WayBillResult;
            UdfSettingDto = carrierInterfaceResponse.UdfSetingDto;
            // A false flag becomes an error entry with the interface's message.
            if (!result.flag)
            {
                LogEx.LogInfo("波次单：" + wayBillParam.WaveId + "，获取电子运单失败," + result.msg);
                return new WayBillPrintTemplateDTO { WaveId = wayBillParam.WaveId, ErrorMsg = C.R("获取电子运单失败," + result.msg) };
            }
            #region 获取电子运单结果
            wayBillNo = result.data;
            printReportId = "";
            // Splits "waybill,report id" the same way as the pick task request; without a comma
            // the report id stays empty.
            if (result.data.Contains(","))
            {
                var resultList = result.data.Split(',');
                wayBillNo = resultList[0];
                printReportId = resultList[1];
            }
            #endregion
            var isVipShopNeedUpdate = false;
            // A VipShop order that already had a waybill number skips the write-back below.
            if (wayBillParam.IsVipShop && !string.IsNullOrEmpty(orderWayBillNo))
            {
                isVipShopNeedUpdate = true;
            }
            // Writes weight, carrier and waybill number for this carton of the packing list,
            // tagged "wave". A non-empty returned string counts as failure.
            if (wayBillParam.IsUpdate && !isVipShopNeedUpdate)
            {
                var tempBeginTime = DateTime.Now;
                //更新装箱单中单box的重量和承运商
                var resultStr = _reviewService.UpdateWeightAndWayBill(wayBillParam.ShippingPackingId, wayBillParam.CartonNo,
                    wayBillParam.WeightQty, wayBillParam.CarrierId, wayBillNo, wayBillParam.IsCheck, "wave", UdfSettingDto,
                    wayBillParam.OrderId, _whModel);
                LogEx.LogInfo(
                    $"面单:更新装箱明细调用用时{(DateTime.Now - tempBeginTime).TotalSeconds}");
                // On failure the waybill number already obtained is not returned; the entry
                // carries only the wave id and the message.
                if (!string.IsNullOrWhiteSpace(resultStr))
                {
                    LogEx.LogInfo("波次单：" + wayBillParam.WaveId + "，更新重量和承运商失败," + resultStr);
                    return new WayBillPrintTemplateDTO { WaveId = wayBillParam.WaveId, ErrorMsg = C.R("更新重量和承运商失败," + resultStr) };
                }
            }
            var waybillTemp = new WayBillPrintTemplateDTO
            {
                WaveId = wayBillParam.WaveId,
                WayBillNo = wayBillNo,
                PrintReportID = wayBillParam.IsCaiNiao ? string.Empty : printReportId,
                ShippingOrderId = wayBillParam.OrderId,
                CartonNo = wayBillParam.CartonNo,
                PrintTemplate = result.msg,
                CarrierInterfaceId = carrierInterfaceResponse.CarrierInterfaceId,
                PlatformInterfaceId = wayBillParam.CarrierInterface?.PLATFORM_INTERFACE_ID,
                IsCaiNiao = wayBillParam.IsCaiNiao,
                IsKuaiDiNiao = wayBillParam.IsKuaiDiNiao,
                IsDouYin = wayBillParam.IsDouYin,
                IsPinDuoDuo = wayBillParam.IsPinDuoDuo,
                IsJD = wayBillParam.IsJD,
                IsYD = wayBillParam.IsYD,
                IsSTO = wayBillParam.IsSTO,
                IsSFGJ = wayBillParam.IsSFGJ,
                IsKuaiDi100 = wayBillParam.IsKuaiDi100,
                IsVipShop = wayBillParam.IsVipShop,
            };
            // VipShop joins JD, DouYin and "WX_VIDEO" in using PrintInfo as the print template.
            if (waybillTemp.IsJD || waybillTemp.IsDouYin || waybillTemp.IsVipShop || IsNeedPrintInfo(wayBillParam.CarrierInterface?.PLATFORM_INTERFACE_ID))
            {
                waybillTemp.PrintTemplate = carrierInterfaceResponse.PrintInfo;
            }
            waybillTemp.IsCloudPrint = !string.IsNullOrEmpty(waybillTemp.PrintTemplate);
            waybillTemp.ErrorMsg = null;
            waybillTemp.PrintPoint = GetPrintPointDetail();
            waybillTemp.CustomArea = carrierInterfaceResponse.CustomArea;
            waybillTemp.PrintTemplateUrl = carrierInterfaceResponse.TheMultiPlatform?.PRINTING_URL;
            // Customised print area data from the response is passed through unchanged.
            waybillTemp.CustomizePrintInfo = carrierInterfaceResponse.CustomizePrintInfo;
            return waybillTemp;
        }
        /// <summary>
        /// Maps the first loaded print point detail to a new DTO; the result is null when no print
        /// point list was loaded.
        /// </summary>
        private PrintPointDetailEditDTO GetPrintPointDetail()
        {
            PrintPointDetailEditDTO printPointDetailEditDto = null;
            var printPointDetail = _printPoints?.FirstOrDefault();
            if (_printPoints != null)
            {
                printPointDetailEditDto = WmsAutoMapper.Mapper.Map(printPointDetail, new PrintPointDetailEditDTO());
            }
            return printPointDetailEditDto;
        }

        /// <summary>
        /// Prepares the order-list path. It loads the orders by id from the shipping list view,
        /// stores print point, packing id, weight and flags, clears cached state, and then requires
        /// the print point to have waybill details. Reset leaves _orders alone, so the orders
        /// loaded here survive it.
        /// </summary>
        public void InitData(List<string> OrderIds, string printPointId,string shippingPackingId, decimal weightQty,bool isUpdate = true, bool isCheck = true)
        {
            var orders = _crud.GetByIDs<v_shipping_list>(x=>x.SHIPPING_ORDER_ID, OrderIds,false);
            _orders = orders.Map<List<v_shipping_list>, List<ShippingOrderEditDTO>>();
            _printPointId = printPointId;
            _shippingPackingId = shippingPackingId;
            _weightQty = weightQty;
            _isUpdate = isUpdate;
            _isCheck = isCheck;
            Reset();
            // Throws a BusinessException when the print point has no active waybill details.
            SetOrderPrintPoint();
        }

        /// <summary>
        /// Unlike SetPrintPoint, this query has no carrier condition; it loads the print point's
        /// active WAYBILL details for every carrier.
        /// </summary>
        private void SetOrderPrintPoint()
        {
            _printPoints = _crud.GetByQuery<print_point_detail>(ppd => ppd.PRINT_TYPE_SC == "WAYBILL" && !string.IsNullOrEmpty(ppd.PRINT_POINT_ID) && ppd.PRINT_POINT_ID == _printPointId && ppd.IS_ACTIVE == "Y", true, false);
            if (_printPoints == null || _printPoints.Count==0)
            {
                throw new BusinessException(C.R("打印点"+_printPointId+"未设置打印类型为运单的明细"));
            }
        }

        /// <summary>
        /// Order-list path; InitData and SetWhConfig must run first. Related rows and owners are
        /// loaded once for all orders. Each order with a carrier is then locked on its own id and
        /// processed, while each order without one gets an error entry, so the result has one entry
        /// per order, in order.
        /// </summary>
        public List<WayBillPrintTemplateDTO> GetWayBillByPrintByShippingOrders()
        {
            List<WayBillPrintTemplateDTO> waybillTemplateDtos = new List<WayBillPrintTemplateDTO>();
            #region 获取数据
            var orderIds = _orders.Select(x => x.SHIPPING_ORDER_ID).ToList();
            var orderUdfs = _crud.GetByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            var tradePartners = _crud.GetByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            var shippingTransports = _crud.GetByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            var ownerIds = _orders.Select(n => n.OWNER_ID).Distinct().ToList();
            _owners = _crud.GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID), true, true).Map<List<owner>, List<OwnerEditDTO>>();

            foreach (var order in _orders)
            {
                // An order without a carrier is reported and skipped without taking a lock.
                if (string.IsNullOrEmpty(order.CARRIER_ID))
                {

                    waybillTemplateDtos.Add(new WayBillPrintTemplateDTO() { ShippingOrderId = order.SHIPPING_ORDER_ID, ErrorMsg = C.R("未设置承运商") });

                }
                else
                {
                    // The lock key uses the order id rather than a wave id.
                    using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(
                        "GetWayBillAndUpdate", order.SHIPPING_ORDER_ID, null,
                        QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        lockManager.SetWhId(_whModel.WH_GID);
                        lockManager.SetExpireTime(600000);
                        lockManager.Lock();
                        // The carrier and interface are reloaded for every order, because each
                        // order names its own carrier; SetCarrierInterface is given only this
                        // order.
                        _carrierId = order.CARRIER_ID;
                        SetCarrier();
                        SetCarrierInterface(new List<string>(){order.SHIPPING_ORDER_ID});
                        // Copies the order's shipping_udf, trade partner and transport rows onto
                        // it before processing.
                        orderUdfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Map(order);
                        tradePartners.FirstOrDefault(f => f.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Map(order);
                        shippingTransports.FirstOrDefault(f => f.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Map(order);
                        // Exactly one entry is added per processed order.
                        waybillTemplateDtos.Add(ProcessOrderData(order));
                    }
                }
            }
            #endregion
            return waybillTemplateDtos;
        }

        /// <summary>
        /// Handles one order. It chooses the interface, sets the platform flags and records the
        /// transaction id. It then either requests a new waybill with the order id as carton
        /// number, or rebuilds the print data for the existing waybill from its stored
        /// carrier_waybill row.
        /// </summary>
        private WayBillPrintTemplateDTO ProcessOrderData(ShippingOrderEditDTO order)
        {
            var waybillTemplateDto = new WayBillPrintTemplateDTO();
            WayBillParam wayBillParam = new WayBillParam();
            wayBillParam.OrderId = order.SHIPPING_ORDER_ID;
            wayBillParam.ShippingPackingId = _shippingPackingId;
            wayBillParam.CarrierId = _carrierId;
            wayBillParam.WeightQty = _weightQty;
            // This path always marks requests as wave requests, whatever SetParam stored.
            wayBillParam.IsWave = true;
            wayBillParam.Carrier = _carrier;
            wayBillParam.IsUpdate = _isUpdate;
            wayBillParam.IsCheck = _isCheck;
            if (IsCarrierPlatform && orderCarrierInterfaceDic != null && orderCarrierInterfaceDic.ContainsKey(order.SHIPPING_ORDER_ID))
            {
                wayBillParam.CarrierInterface = orderCarrierInterfaceDic[order.SHIPPING_ORDER_ID];
            }
            else
            {
                wayBillParam.CarrierInterface = _carrierInterface;
            }
            // Without an interface, the order gets an error entry that carries its order id.
            if (wayBillParam.CarrierInterface == null)
            {
                return new WayBillPrintTemplateDTO()
                {
                    ShippingOrderId = order.SHIPPING_ORDER_ID,
                    ErrorMsg = C.R("承运商[" + _carrierId + "]未查询到快递接口,请检查!")
                };
            }

            wayBillParam.IsKuaiDiNiao = IsKuaiDiNiao(wayBillParam.CarrierInterface);
            wayBillParam.IsKuaiDi100 = IsKuaiDi100(wayBillParam.CarrierInterface);
            wayBillParam.IsVipShop = IsVipShop(wayBillParam);
            wayBillParam.IsCaiNiao = IsCaiNiao(wayBillParam.CarrierInterface);
            wayBillParam.IsDouYin = IsDouYin(wayBillParam.CarrierInterface);
            wayBillParam.IsJD = IsJD(wayBillParam.CarrierInterface);
            wayBillParam.IsPinDuoDuo = IsPinDuoDuo(wayBillParam.CarrierInterface);
            wayBillParam.IsSTO = IsSTO(wayBillParam.CarrierInterface);
            wayBillParam.IsSFGJ = IsSFGJ(wayBillParam.CarrierInterface);
            wayBillParam.Order = order;
            // Commits the transaction id to the order's shipping_udf row before the request.
            SetTransactionId(wayBillParam.Order);
            wayBillParam.Owner = _owners.FirstOrDefault(n => n.SKU_OWNER_ID == wayBillParam.Order.SKU_OWNER_ID);
            wayBillParam.WaveId = order.WAVE_ID;
            // VipShop orders always send a new request; GetWayBillAndUpdate then skips the
            // write-back when a waybill already exists.
            if (string.IsNullOrEmpty(order.WAYBILL_NO) || wayBillParam.IsVipShop)
            {
                wayBillParam.CartonNo = wayBillParam.OrderId;
                return GetWayBillAndUpdate(wayBillParam,order.WAYBILL_NO);
            }

            var process = new ProcessCarrierInterfaceSetting();
            process.SetParam(wayBillParam.CarrierInterface, wayBillParam.Order,
                wayBillParam.Carrier, null, wayBillParam.Owner, wayBillParam.WeightQty,
                null, null, null, null);
            var commonArgs = process.BuildCarrierInterfaceSetting();
            // PrintReportID2 is preferred, falling back to PrintReportID, then to the interface's
            // own report ids below.
            var printReportId = string.IsNullOrEmpty(commonArgs.PrintReportID2)
                ? commonArgs.PrintReportID
                : commonArgs.PrintReportID2;
            if (string.IsNullOrEmpty(printReportId))
            {
                printReportId = string.IsNullOrEmpty(wayBillParam.CarrierInterface?.PRINT_REPORT_ID2)
                    ? wayBillParam.CarrierInterface?.PRINT_REPORT_ID
                    : wayBillParam.CarrierInterface?.PRINT_REPORT_ID2;
            }
            // Stored rows are queried for this single waybill number of this carrier.
            var printInfos = _crud.GetByQuery<carrier_waybill>(n => n.CARRIER_ID == _carrierId && n.WAYBILL_NO == order.WAYBILL_NO, true, false);
            var printTemplate = GetPrintTemplate(printInfos, order.WAYBILL_NO);
            // The custom area is filled only for PinDuoDuo. CustomizePrintInfo is deserialized
            // from the JSON in CW_UDF10 when that field is not empty.
            waybillTemplateDto = new WayBillPrintTemplateDTO
            {
                WaveId = order.WAVE_ID,
                WayBillNo = order.WAYBILL_NO,
                PrintReportID = printReportId,
                ShippingOrderId = order.SHIPPING_ORDER_ID,
                CartonNo = wayBillParam.OrderId,
                PrintTemplate = printTemplate?.PRINT_TEMPLATE,
                IsCloudPrint = !string.IsNullOrEmpty(printTemplate?.PRINT_TEMPLATE),
                CarrierInterfaceId = wayBillParam.CarrierInterface.CARRIER_INTERFACE_ID,
                PlatformInterfaceId = wayBillParam.CarrierInterface.PLATFORM_INTERFACE_ID,
                IsCaiNiao = wayBillParam.IsCaiNiao,
                IsKuaiDiNiao = wayBillParam.IsKuaiDiNiao,
                IsKuaiDi100 = wayBillParam.IsKuaiDi100,
                IsVipShop = wayBillParam.IsVipShop,
                IsDouYin = wayBillParam.IsDouYin,
                IsPinDuoDuo = wayBillParam.IsPinDuoDuo,
                IsJD = wayBillParam.IsJD,
                IsYD = wayBillParam.IsYD,
                ErrorMsg = null,
                PrintPoint = GetPrintPointDetail(),
                PrintTemplateUrl = printTemplate?.CW_UDF5,//打印模板CW_UDF5
                CustomArea = wayBillParam.IsPinDuoDuo?printTemplate?.SUB_ORDER:null, //对应字段SUB_ORDER
                CustomizePrintInfo = !string.IsNullOrEmpty(printTemplate?.CW_UDF10)?JsonConvert.DeserializeObject<CustomizeAreaPrintInfo>(printTemplate.CW_UDF10):null
            };
            // Passes the carton number of one packing row of the order, or null when the order has
            // none.
            GetPrintInfoForVipShop(waybillTemplateDto,printTemplate, GetCartonNo(wayBillParam.OrderId));
            return waybillTemplateDto;
        }

        /// <summary>
        /// Per-carton processing. For each order in the batch, its packing rows are grouped by
        /// WAYBILL_NO, and each row becomes a result; an order with no packing rows gives nothing.
        /// Rows without a waybill, or of VipShop orders, request a new one. Other rows get their
        /// print data rebuilt, with the packing row passed into the settings builder.
        /// </summary>
        private List<WayBillPrintTemplateDTO> ProcessPackDetailData(List<WaveDetailQueryDTO> waveDetails)
        {
            //orderId<分组><waveId<分组>>
            List<WayBillPrintTemplateDTO> wayBillPrintTemplateDtos = new List<WayBillPrintTemplateDTO>();
            var waybillNos = waveDetails.Select(n => n.WAYBILL_NO).RemoveNull().Distinct().ToList();
            var wayBillInfos = new List<carrier_waybill>();
            if (waybillNos != null && waybillNos.Any())
            {
                wayBillInfos = _crud.GetByQuery<carrier_waybill>(n => n.CARRIER_ID == _carrierId && waybillNos.Contains(n.WAYBILL_NO), true, false);
            }
            foreach (var orderGroup in waveDetails.GroupBy(n => n.SHIPPING_ORDER_ID))//订单
            {
                // Rows with a null WAYBILL_NO form one group of their own.
                foreach (var packGroup in _packingDetails.FindAll(d => d.SHIPPING_ORDER_ID == orderGroup.Key)
                             .GroupBy(d => d.WAYBILL_NO))//装箱单
                {
                    // A fresh parameter object for each waybill group, reused across that group's
                    // packing rows.
                    WayBillParam wayBillParam = new WayBillParam();
                    wayBillParam.OrderId = orderGroup.Key;
                    wayBillParam.ShippingPackingId = _shippingPackingId;
                    wayBillParam.CarrierId = _carrierId;
                    wayBillParam.WeightQty = _weightQty;
                    wayBillParam.IsWave = _isWave;
                    wayBillParam.Carrier = _carrier;
                    wayBillParam.IsUpdate = _isUpdate;
                    wayBillParam.IsCheck = _isCheck;
                    if (IsCarrierPlatform && orderCarrierInterfaceDic != null && orderCarrierInterfaceDic.ContainsKey(orderGroup.Key))
                    {
                        wayBillParam.CarrierInterface = orderCarrierInterfaceDic[orderGroup.Key];
                    }
                    else
                    {
                        wayBillParam.CarrierInterface = _carrierInterface;
                    }

                    // Without an interface, the group yields one error entry without a wave id and
                    // is skipped.
                    if (wayBillParam.CarrierInterface == null)
                    {
                        wayBillPrintTemplateDtos.Add(new WayBillPrintTemplateDTO()
                        {
                            WaveId = wayBillParam.WaveId,
                            ErrorMsg = C.R("承运商[" + _carrierId + "]未查询到快递接口,请检查!")
                        });
                       
                       
                        continue;
                    }
                    wayBillParam.IsKuaiDiNiao = IsKuaiDiNiao(wayBillParam.CarrierInterface);
                    wayBillParam.IsKuaiDi100 = IsKuaiDi100(wayBillParam.CarrierInterface);
                    wayBillParam.IsVipShop = IsVipShop(wayBillParam);
                    wayBillParam.IsCaiNiao = IsCaiNiao(wayBillParam.CarrierInterface);
                    wayBillParam.IsDouYin = IsDouYin(wayBillParam.CarrierInterface);
                    wayBillParam.IsJD = IsJD(wayBillParam.CarrierInterface);
                    wayBillParam.IsPinDuoDuo = IsPinDuoDuo(wayBillParam.CarrierInterface);
                    wayBillParam.IsSTO = IsSTO(wayBillParam.CarrierInterface);
                    wayBillParam.IsSFGJ = IsSFGJ(wayBillParam.CarrierInterface);
                    wayBillParam.Order = _orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == wayBillParam.OrderId);
                    if (wayBillParam.Order != null)
                    {
                        SetTransactionId(wayBillParam.Order);
                        wayBillParam.Owner = _owners.FirstOrDefault(n => n.SKU_OWNER_ID == wayBillParam.Order.SKU_OWNER_ID);
                        foreach (var processData in packGroup)//装箱明细
                        {
                            // The wave id comes from the first wave detail of the order and is
                            // used for every packing row.
                            wayBillParam.WaveId = orderGroup.First().WAVE_ID;
                            if (string.IsNullOrEmpty(processData.WAYBILL_NO) || wayBillParam.IsVipShop)
                            {
                                // With a print count above 1, the carton number is the order id
                                // plus a counter, for example SO1 giving SO11 and SO12. Otherwise
                                // the packing row's own CARTON_NO is used.
                                if (_printCount > 1)
                                {
                                    for (int i = 1; i <= _printCount; i++)
                                    {
                                        wayBillParam.CartonNo = $"{wayBillParam.OrderId}{i}";
                                        wayBillPrintTemplateDtos.Add(GetWayBillAndUpdate(wayBillParam, processData.WAYBILL_NO));
                                    }
                                }
                                else
                                {
                                    wayBillParam.CartonNo = processData.CARTON_NO;
                                    wayBillPrintTemplateDtos.Add(GetWayBillAndUpdate(wayBillParam, processData.WAYBILL_NO));
                                }
                            }
                            else
                            {
                                // Unlike the other rebuild paths, the packing row is passed to the
                                // settings builder.
                                var process = new ProcessCarrierInterfaceSetting();
                                process.SetParam(wayBillParam.CarrierInterface, wayBillParam.Order,
                                    wayBillParam.Carrier, null, wayBillParam.Owner, wayBillParam.WeightQty,
                                    processData, null,null,null);
                                var commonArgs = process.BuildCarrierInterfaceSetting();
                                var printReportId = string.IsNullOrEmpty(commonArgs.PrintReportID2)
                                    ? commonArgs.PrintReportID
                                    : commonArgs.PrintReportID2;
                                if (string.IsNullOrEmpty(printReportId))
                                {
                                    printReportId = string.IsNullOrEmpty(wayBillParam.CarrierInterface?.PRINT_REPORT_ID2)
                                        ? wayBillParam.CarrierInterface?.PRINT_REPORT_ID
                                        : wayBillParam.CarrierInterface?.PRINT_REPORT_ID2;
                                }
                                var printTemplate = GetPrintTemplate(wayBillInfos, processData.WAYBILL_NO);
                                var tempWaybillPrintTemplateDto = new WayBillPrintTemplateDTO
                                {
                                    WaveId = orderGroup.First().WAVE_ID,
                                    WayBillNo = processData.WAYBILL_NO,
                                    PrintReportID = printReportId,
                                    ShippingOrderId = processData.SHIPPING_ORDER_ID,
                                    CartonNo = processData.CARTON_NO,
                                    PrintTemplate = printTemplate?.PRINT_TEMPLATE,
                                    IsCloudPrint = !string.IsNullOrEmpty(printTemplate?.PRINT_TEMPLATE),
                                    CarrierInterfaceId = wayBillParam.CarrierInterface.CARRIER_INTERFACE_ID,
                                    PlatformInterfaceId = wayBillParam.CarrierInterface.PLATFORM_INTERFACE_ID,
                                    IsCaiNiao = wayBillParam.IsCaiNiao,
                                    IsKuaiDiNiao = wayBillParam.IsKuaiDiNiao,
                                    IsKuaiDi100 = wayBillParam.IsKuaiDi100,
                                    IsVipShop = wayBillParam.IsVipShop,
                                    IsDouYin = wayBillParam.IsDouYin,
                                    IsPinDuoDuo = wayBillParam.IsPinDuoDuo,
                                    IsJD = wayBillParam.IsJD,
                                    IsYD = wayBillParam.IsYD,
                                    IsSTO = wayBillParam.IsSTO,
                                    IsSFGJ = wayBillParam.IsSFGJ,
                                    ErrorMsg = null,
                                    PrintPoint = GetPrintPointDetail(),
                                    PrintTemplateUrl = printTemplate?.CW_UDF5,//打印模板CW_UDF5
                                    CustomArea = printTemplate?.SUB_ORDER
                                };

                                // STO direct print for rows that have print data and an interface
                                // URL.
                                if (wayBillParam.IsSTO && !string.IsNullOrEmpty(commonArgs.PrintData))
                                {
                                    if (!string.IsNullOrEmpty(wayBillParam.CarrierInterface?.CARRIER_INTERFACE_URL))
                                    {
                                        _unity.Resolve<CarrierApi_STO>().Print(commonArgs.PrintData,
                                            commonArgs.AppSecret, commonArgs.AppKey,
                                            wayBillParam.CarrierInterface.CARRIER_INTERFACE_URL);
                                        tempWaybillPrintTemplateDto.IsCloudPrint = true;
                                    }
                                }
                                //唯品会
                                GetPrintInfoForVipShop(tempWaybillPrintTemplateDto, printTemplate, processData.CARTON_NO);
                                // One entry per packing row that already has a waybill.
                                wayBillPrintTemplateDtos.Add(tempWaybillPrintTemplateDto);//根据电子运单结果返回结果
                            }
                        }
                    }
                }
            }

            return wayBillPrintTemplateDtos;
        }
       
        /// <summary>
        /// Returns the CARTON_NO of one packing row of the order, or null when the order has no
        /// packing row.
        /// </summary>
        private string GetCartonNo(string orderId)
        {
            return _crud.Get<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == orderId,false)?.CARTON_NO;
        }
        
        /// <summary>
        /// Runs only for VipShop entries that are not yet cloud printed. It asks the interface
        /// again for print data, writes the PrintInfo onto the carrier_waybill row object and sets
        /// IsCloudPrint from it; the entry's own PrintTemplate is not changed here. Any failure is
        /// logged and rethrown as a BusinessException, which ends the whole call instead of
        /// becoming an ErrorMsg.
        /// </summary>
        private void GetPrintInfoForVipShop(WayBillPrintTemplateDTO printDataDto, carrier_waybill printTemplate,string cartonNo)
        {
            if (printDataDto.IsVipShop && !printDataDto.IsCloudPrint)
            {
                //尝试获取打印数据信息
                var threeCarrierInterfaceDto = new ThreeCarrierInterfaceDTO
                {
                    SHIPPING_PACKING_ID = _shippingPackingId,
                    CARTON_NO = cartonNo,
                    CARRIER_ID = _carrier.CARRIER_ID,
                    SHIPPING_ORDER_ID = printDataDto.ShippingOrderId,
                    CARTON_WEIGHT = _weightQty,
                    IsNotByBussinessNo = true,
                    IS_WAVE = _isWave,
                };
                CarrierInterfaceResponse carrierInterfaceResponse = new CarrierInterfaceResponse();
                try
                {
                    _iThreeCarrierInterfaceService.SetParam(threeCarrierInterfaceDto);
                    carrierInterfaceResponse = _iThreeCarrierInterfaceService.GetWayBill();//从快递接口获取电子运单号
                    printTemplate.PRINT_TEMPLATE =
                        carrierInterfaceResponse.PrintInfo;
                    printDataDto.IsCloudPrint = !string.IsNullOrEmpty(printTemplate?.PRINT_TEMPLATE);
                    // Logs the whole interface response as JSON.
                    LogEx.LogInfo("快递接口返回结果：" + JsonConvert.JsonSerializer(carrierInterfaceResponse, false));
                }
                catch (Exception e)
                {
                    LogEx.LogError(C.R("获取电子运单失败,失败原因:") + e);
                    throw new BusinessException(C.R("获取电子运单失败,失败原因:") + e.Message);
                }
            }
        }
    }
}
