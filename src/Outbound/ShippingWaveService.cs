/*
 * Runs outbound wave operations: closing waves and their shipping orders, stocking up, creating
 * and cancelling pick tasks, assigning converge areas, changing carriers, recalling orders and
 * shipping whole waves. Single-wave operations work on a current wave chosen with SetProcessDate,
 * whose details, order ids, template and stockup rule are loaded lazily and cleared by Reset
 * whenever a different wave is set. Those operations then run fixed checks in order (wave exists,
 * not closed, template present) before handing off to a strategy built from the same work context.
 * Batch operations take lists of wave or order ids and report one SyncResult per item. All
 * collaborators are resolved from one IWmsWorkContext, and changes are persisted through the
 * shared unit of work's Commit(true), sometimes inside an explicit database transaction.
 */
using SCM.WMS7.DTO;
using Autofac;
using AutoMapper;
using MySqlConnector;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.Framework.Extensions;
using Quantum.Framework.WebApp;
using Quantum.Framework.WorkContextScopedWork;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS.CrossSystem;
using SCM.WMS7.Common.Json;
using SCM.WMS7.Common.Reflection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Manage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WaveMerge;
using SCM.WmsUTC;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Security.Permissions;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.WorkFlow;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.Extensions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Manage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.CommonIdRules;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LoadShipOrder;
using SCM.WMS7.Service.Rule;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.Framework.Common.HttpExtension;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.SimpleLock;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Common.Reflection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Manage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OmsHandler;
using SCM.WMS7.Service.Tools;
using SCM.WmsUTC;
using SCM.WMS7.Service.LoadShipOrder;
using SCM.WMS7.Service.Rule;

using Quantum.Framework.Common.HttpExtension;
using Dapper;
using Quantum.Framework.Security.Permissions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 波次相关的service
    /// 编写原则,所有的出入参都与前台一致,只有Order,Details以及StockUpRule,他们都是IWmsThreadContext级别的全局变量,可以直接使用
    /// 在执行相关操作之前调用方必须指定波次
    /// </summary>
    public partial class ShippingWaveService : IShippingWaveService
    {
        /// <summary>
        /// Work context that InitUnity resolves every collaborator from; it is also passed to the
        /// strategy factories and the close executor, so they resolve their services from the same
        /// scope.
        /// </summary>
        IWmsWorkContext _unity;
        /// <summary>
        /// Repository used for every read and staged update in this class; the staged updates in
        /// this class are followed by _unitofWork.Commit(true) in the same method or are left for
        /// the caller to commit.
        /// </summary>
        CrudRepositoryBase _crud;
        /// <summary>
        /// Unit of work whose DataContext is used directly to open database transactions and to
        /// switch the change tracker's automatic change detection on and off.
        /// </summary>
        UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// 波次订单主表
        /// </summary>
        wave _order;

        //波次模板
        WaveTemplateService _templateService;

        //波次明细表
        List<wave_detail> _details;
        //波次订单id集合
        List<string> _orderIds;

        /// <summary>
        /// 用于存储当前查询的货主配置信息，避免重复查询
        /// </summary>
        CacheOwnerInfo _ownerInfo;

        //正常备货规则
        stockup_rule _stockupRule;

        //正常备货规则
        List<stockup_rule_detail> _stockupRuleDetails;

        /// <summary>
        /// 锁丝类的订单清单处理明细
        /// </summary>
        SonyService _sonyService;

        /// <summary>
        /// 波次备货参数明细,备货引擎处理明细都从这里读取数据
        /// </summary>
        WaveStockupOptions _options;

        /// <summary>
        /// Set only through the WaveOptions overload of SetOptions; overload resolution picks the
        /// overload from the argument's type, so passing a WaveStockupOptions never touches this
        /// field.
        /// </summary>
        WaveOptions _waveOptions;

        /// <summary>
        /// 当前仓库配置
        /// </summary>
        SCM.RoleManage.DTO.WHConfigQueryDTO _wh;

        /// <summary>
        /// 设置备货的主要参数
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(WaveStockupOptions options)
        {
            // Stockup passes this object unchanged to the stockup strategy factory, so it must be
            // set before Stockup is called for the strategy to see these parameters.
            _options = options;
        }

        /// <summary>
        /// 设置条件参数
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(WaveOptions options)
        {
            _waveOptions = options;
        }

        /// <summary>
        /// 未路线分配的分销客户订单
        /// </summary>
        public List<distribute_customer> DistributeCustomers { get; private set; }

        /// <summary>
        /// 登录用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser { get { return UserContext.GetLoginUser(); } }


        /// <summary>
        /// 登录用户的ssid
        /// </summary>
        string _ssid;
        /// <summary>
        /// The session id is looked up on first access and cached for the lifetime of this
        /// instance; only a null value triggers another lookup, so a null result is fetched again
        /// on the next access.
        /// </summary>
        private string UserSSID { get { if (_ssid == null) _ssid = UserContext.GetUserSessionID(); return _ssid; } }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public ShippingWaveService(IWmsWorkContext unity)
        {
            // Must be assigned before InitUnity, because InitUnity resolves every dependency from
            // this context.
            _unity = unity;
            InitUnity();
        }

        /// <summary>
        /// 设置处理波次
        /// </summary>
        /// <param name="waveId"></param>
        private void SetProcessDate(string waveId)
        {
            // Looks the wave up by id and delegates to the wave overload; when Get returns null,
            // that overload clears the current wave.
            SetProcessDate(Get(waveId));
        }

        /// <summary>
        /// 设置备制訂单
        /// </summary>
        /// <param name="wave"></param>
        public void SetProcessDate(wave wave)
        {
            // A null wave clears only _order; later calls that start with CheckExist then reject
            // the operation.
            if (wave == null)
            {
                _order = null;
                return;
            }
            // Only a change of WAVE_ID replaces the current wave and clears cached data; passing
            // another copy of the same wave keeps the old instance and all cached details, order
            // ids and template.
            if (_order == null || _order.WAVE_ID != wave.WAVE_ID)
            {
                _order = wave;
                // Reset runs after _order is assigned because it reads the new wave's
                // WAVE_TEMPLATE_ID to reload the template.
                Reset();
            }
        }

        /// <summary>
        /// 重置之前获取的数据
        /// </summary>
        private void Reset()
        {
            if (_order != null)
            {
                // Re-initialises the template service for the new wave's template, so Template and
                // the checks that read it reflect this wave.
                _templateService.Init(_order.WAVE_TEMPLATE_ID);
            }
            else
            {
                _templateService = null;
            }
            // Clearing these caches makes AllDetails and AllOrderIds reload for the new wave on
            // next access; _stockupRule is not cleared here and is replaced only when
            // InitStockupRule finds a rule id.
            _details = null;
            _orderIds = null;
            _stockupRuleDetails = null;
        }

        /// <summary>
        /// 根据ID获取一个订单
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public wave Get(string waveId)
        {
            // Used by SetProcessDate(string) to load the wave that becomes the current one.
            return _crud.GetByID<wave>(waveId);
        }

        /// <summary>
        /// 获取当前正在执行的订单
        /// </summary>
        public wave Order
        {
            get
            {
                return _order;
            }
        }

        /// <summary>
        /// 获取所有订单波次明细表
        /// </summary>
        public List<wave_detail> AllDetails
        {
            get
            {
                if (_details == null)
                {

                    // Loaded once per current wave and reused until Reset; reading it with no
                    // current wave throws NullReferenceException on Order.WAVE_ID.
                    _details = _crud.GetByQuery<wave_detail>(n => n.WAVE_ID == Order.WAVE_ID, true, false);
                }
                return _details;
            }
        }

        /// <summary>
        /// 获取所有订单id的集合
        /// </summary>
        public List<string> AllOrderIds
        {
            get
            {
                if (_orderIds == null)
                {
                    // One entry per detail row, in the same order as AllDetails; an order that
                    // appears on several detail rows appears several times.
                    _orderIds = AllDetails.Select(n => n.SHIPPING_ORDER_ID).ToList();//列表转列表
                }
                return _orderIds;
            }
            // A value set here replaces the derived list until the next Reset clears it.
            set { _orderIds = value; }
        }

        /// <summary>
        /// 当前订单使用的备货模板
        /// </summary>
        public wave_template Template
        {
            get
            {
                // Returns null when there is no template service, which CheckTemplateExist reports
                // as a missing template.
                if (_templateService != null)
                {
                    return _templateService.Order;
                }
                return null;
            }
            // Writes straight through to the template service, so the value is kept only until
            // Reset re-initialises the service for another wave.
            set { _templateService.Order = value; }
        }

        /// <summary>
        /// 获取货主
        /// </summary>
        public owner Owner
        {
            get
            {
                // Reads the owner of the current wave from the cached owner info; it requires a
                // current wave and is what InitStockupRule uses to find the rule id.
                return _ownerInfo.GetOwner(Order.OWNER_ID);
            }
        }

        /// <summary>
        /// 备货规则
        /// </summary>
        public stockup_rule StockupRule
        {
            get { return _stockupRule; }
        }

        /// <summary>
        /// 备货规则是否库存过滤
        /// </summary>
        public bool StockupRuleHasInvFilter
        {
            get
            {
                // Requires InitStockupRule to have loaded the details, otherwise Any throws on a
                // null list; the comparison is exact, so only an upper-case "Y" counts and null
                // flags count as no.
                return _stockupRuleDetails.Any(n => "Y".Equals(n.IS_STOCKUP_LOTATTR));
            }
        }

        /// <summary>
        /// 备货规则库存过滤
        /// </summary>
        public List<stockup_rule_detail> StockupRuleInvFilters
        {
            get
            {
                // Same exact "Y" test as StockupRuleHasInvFilter, returning the matching detail
                // rows as a new list.
                return _stockupRuleDetails.Where(n => "Y".Equals(n.IS_STOCKUP_LOTATTR)).ToList();
            }
        }

        /// <summary>
        /// 备货规则跟踪过滤
        /// </summary>
        public List<stockup_rule_detail> StockupRuleTrackFilters
        {
            get
            {
                // Selects rule details flagged for tracking with the same exact "Y" test; it also
                // requires the details to be loaded.
                return _stockupRuleDetails.Where(n => "Y".Equals(n.IS_STOCKUP_TRACKING)).ToList();
            }
        }

        #region 波次列表字段
        /// <summary>
        /// 列出指定的波次明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<WaveDetailQueryDTO> GetDetails(string waveId)
        {
            // Reads the detail view rows of one wave and maps them to query DTOs; an unknown wave
            // id yields an empty list.
            return WmsAutoMapper.Mapper.Map<List<v_wave_detail_list>, List<WaveDetailQueryDTO>>(_crud.GetByQuery<v_wave_detail_list>(n => n.WAVE_ID == waveId, true, false));
        }

        /// <summary>
        /// 列出指定的波次明细
        /// </summary>
        /// <param name="waveIds"></param>
        /// <returns></returns>
        public List<WaveDetailQueryDTO> GetAllDetails(List<string> waveIds)
        {
            // The id list becomes a set-membership filter, so rows of every listed wave are
            // returned together in one list.
            return WmsAutoMapper.Mapper.Map<List<v_wave_detail_list>, List<WaveDetailQueryDTO>>(_crud.GetByQuery<v_wave_detail_list>(n => waveIds.Contains(n.WAVE_ID), true, false));
        }

        /// <summary>
        /// 列出指定的波次明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<WaveDetailQueryDTO> GetDetails(string waveId, List<string> shippingOrderIds)
        {
            // A null or empty order filter means no filtering: every detail of the wave is
            // returned.
            if (shippingOrderIds == null || shippingOrderIds.Count() == 0)
            {
                return GetDetails(waveId);
            }
            else
            {
                // Both conditions must hold, so an order id that is not part of the wave
                // contributes no rows.
                return WmsAutoMapper.Mapper.Map<List<v_wave_detail_list>, List<WaveDetailQueryDTO>>(_crud.GetByQuery<v_wave_detail_list>(n => n.WAVE_ID == waveId && shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false));
            }
        }

        /// <summary>
        /// 列出指定的波次明细
        /// </summary>
        /// <param name="waveIds"></param>
        /// <returns></returns>
        public List<WaveDetailQueryDTO> GetAllDetails(List<string> waveIds, List<string> shippingOrderIds)
        {
            // Same fallback as the single-wave overload: without order ids, all details of all
            // listed waves are returned.
            if (shippingOrderIds == null || shippingOrderIds.Count() == 0)
            {
                return GetAllDetails(waveIds);
            }
            else
            {
                return WmsAutoMapper.Mapper.Map<List<v_wave_detail_list>, List<WaveDetailQueryDTO>>(_crud.GetByQuery<v_wave_detail_list>(n => waveIds.Contains(n.WAVE_ID) && shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false));
            }
        }

        /// <summary>
        /// 列出指定的未路线分配的分销客户订单
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<DistributeCustomerQueryDTO> GetDistributeCustomers(string waveId)
        {
            // The loaded entities are kept in DistributeCustomers for later readers before being
            // mapped for the caller.
            DistributeCustomers = _crud.GetByQuery<distribute_customer>(n => n.WAVE_ID == waveId, true, false);
            return WmsAutoMapper.Mapper.Map<List<distribute_customer>, List<DistributeCustomerQueryDTO>>(DistributeCustomers);
        }

        /// <summary>
        /// Closes waves together with their shipping orders. Each requested id is checked first and
        /// rejected ones get an "N" entry. The eligible waves are then closed in one ReadCommitted
        /// transaction, and each closed wave gets a "Y" entry only after the commit succeeds.
        /// </summary>
        public List<SyncResult> CloseWave(List<string> waveIds)
        {
            var res = new List<SyncResult>();

            var waveList = _crud.GetByQuery<wave>(w => waveIds.Contains(w.WAVE_ID), true, false);

            // Only the order and wave id pairs are projected without tracking, since they are used
            // only for filtering and grouping.
            var waveDetailList = _crud.GetQueryableByQuery<wave_detail>(q => waveIds.Contains(q.WAVE_ID), false).AsNoTracking().Select(q => new WaveDetailQueryDTO() { SHIPPING_ORDER_ID = q.SHIPPING_ORDER_ID, WAVE_ID = q.WAVE_ID }).ToList();

            // Flattened over all requested waves; it may contain duplicates and is used only as an
            // IN filter for the three blocking queries below.
            var shippingOrderIdList = waveDetailList.Select(w => w.SHIPPING_ORDER_ID).ToList();

            // Orders that block closing by their header: allocated or picked quantity above zero,
            // or a status among part allocated, allocated, part picked and picked.
            var orderList1 = _crud.GetQueryableByQuery<shipping_order>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID) && (p.TOTAL_ALLOCATED_QTY > (int?)0 || p.TOTAL_PICKED_QTY > (int?)0 || new int[] { OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked, OrderStatus.Picked }.Contains(p.ORDER_STATUS_SC)), false).AsNoTracking().Select(p => new ShippingOrderQueryDTO() { SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID }).ToList();

            // Pick lines of the same orders with allocated or picked quantity above zero; any such
            // line blocks its wave.
            var orderList2 = _crud.GetQueryableByQuery<shipping_pick_detail>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID) && (p.ALLOCATED_QTY > (int?)0 || p.PICKED_QTY > (int?)0), false).AsNoTracking().Select(p => new ShippingPickDetailQueryDTO() { SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID }).ToList();

            // Preallocation lines that are not closed and still hold quantity; these block closing
            // too.
            var orderList3 = _crud.GetQueryableByQuery<shipping_preallocate_detail>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID) && p.PREALLOCATED_STATUS_SC != CommonStatus.Closed && p.PREALLOCATED_QTY > 0, false).AsNoTracking().Select(p => new ShippingPreallocateDetailQueryDTO() { SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID }).ToList();

            var newWaveIdList = new List<string>();
            // Checks run in a fixed order: already closed, then preallocation, then order status,
            // then pick lines. The first match decides the message, so a wave with both a
            // preallocation and a picked order reports only Outbound_000486.
            foreach (var waveId in waveIds)
            {
                var waveModel = waveList.FirstOrDefault(w => w.WAVE_ID == waveId);
                // An id with no wave row passes this check; it is dropped later by the waveList
                // filter and gets no result entry.
                if (waveModel != null && waveModel.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                {
                    res.Add(new SyncResult() { IS_OK = "N", DATA_ID = waveId, ERROR_MSG = C.R("Outbound_000485") });//波次单已关闭，不允许操作
                    continue;
                }
                var currentWaveDetailList = waveDetailList.Where(w => w.WAVE_ID == waveId).ToList();
                // Distinct order ids of just this wave, so the Exists tests only look at orders
                // that belong to it.
                var currentWaveShippingOrderIdList = currentWaveDetailList.Select(w => w.SHIPPING_ORDER_ID).Distinct().ToList();
                if (orderList3.Exists(w => currentWaveShippingOrderIdList.Contains(w.SHIPPING_ORDER_ID)))
                {
                    res.Add(new SyncResult() { IS_OK = "N", DATA_ID = waveId, ERROR_MSG = C.R("Outbound_000486") });//有预配指令的不允许关闭
                }
                else if (orderList1.Exists(w => currentWaveShippingOrderIdList.Contains(w.SHIPPING_ORDER_ID)))
                {
                    res.Add(new SyncResult() { IS_OK = "N", DATA_ID = waveId, ERROR_MSG = C.R("Outbound_000487") });//有已分配/拣货状态的任务的不允许关闭
                }
                else if (orderList2.Exists(w => currentWaveShippingOrderIdList.Contains(w.SHIPPING_ORDER_ID)))
                {
                    res.Add(new SyncResult() { IS_OK = "N", DATA_ID = waveId, ERROR_MSG = C.R("Outbound_000487") });//有已分配/拣货状态的任务的不允许关闭
                }
                else
                {
                    newWaveIdList.Add(waveId);
                }

            }

            // When every wave was rejected, the failure entries are returned and nothing is
            // written.
            if (newWaveIdList.Count == 0)
            {
                //没有可操作订单
                return res;
            }
            // Both lists are narrowed to the eligible waves, so the close executor only sees
            // orders from waves that passed every check.
            waveList = waveList.Where(w => newWaveIdList.Contains(w.WAVE_ID)).ToList();
            shippingOrderIdList = waveDetailList.Where(w => newWaveIdList.Contains(w.WAVE_ID)).Select(w => w.SHIPPING_ORDER_ID).Distinct().ToList();

            // The executor receives this service's work context, unit of work and repository, and
            // it is executed inside the transaction opened below together with the wave status
            // updates.
            var closeCargoOrderReq = new SCM.WMS7.Service.Common.CloseOrCancelShippingOrderExecutor(new SCM.WMS7.Service.Common.CloseOrCancelShippingOrderDataInfo()
            {
                ShipingOrderIdList = shippingOrderIdList,
                IsClose = true
            }, _unity, _unitofWork, _crud, _unity.Resolve<OutboundCommonMethod>());

            var userId = UserContext.GetLoginUser().UserID;

            // One transaction covers the wave status changes, the order close, the operation log
            // and the commit, so they succeed or roll back together.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    waveList.ForEach(w =>
                    {
                        w.WAVE_STATUS_SC = CommonStatus.Closed.ToString();
                        _crud.Update(w);
                    });

                    //订单关闭
                    closeCargoOrderReq.Execute();
                    // The log is written with IsSaveBaseCommit false, so it is saved by the
                    // unit-of-work commit that follows instead of on its own.
                    OperationLog(waveList.Select(w => w.WAVE_ID).ToList(), C.R("Outbound_000488"), "OutboundInfoService_000458", "WAVE", IsSaveBaseCommit: false, IsMulitLogin: true);
                    // The unit-of-work commit is issued while the transaction is still open, and
                    // trans.Commit then ends that transaction; the two calls must stay in this
                    // order.
                    _unitofWork.Commit(true);
                    trans.Commit();

                    // Success entries are added only after both commits, so a wave is reported "Y"
                    // only when its close was actually committed.
                    waveList.ForEach(w =>
                    {
                        res.Add(new SyncResult() { IS_OK = "Y", DATA_ID = w.WAVE_ID });
                    });
                }
                catch (Exception e1)
                {
                    // Reset drops the pending changes so later work on this unit of work does not
                    // resend them; one failure entry without DATA_ID stands for all eligible
                    // waves.
                    _unitofWork.Reset();
                    trans.Rollback();
                    res.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e1.Message });
                }


            }
            return res;
        }

        /// <summary>
        /// 按逗号分隔的波次号关闭波次
        /// </summary>
        /// <param name="waveIds"></param>
        /// <returns></returns>
        public List<SyncResult> NewCloseWave(string waveIds)
        {
            // Splits on commas and drops empty pieces before delegating, e.g. "W1,,W2" becomes
            // ["W1","W2"].
            return CloseWave(waveIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
        }

        /// <summary>
        /// 关闭波次及其出库单
        /// </summary>
        /// <param name="waveids">逗号分隔的波次号</param>
        /// <returns></returns>
        public List<SyncResult> CloseWave(string waveids)
        {
            // A separate close path for a comma-separated id string. It checks preallocation, then
            // pick lines, then closed status, and closes stockup, pick, order detail and order
            // rows plus the waves. It sends event logs and OMS messages, commits once with no
            // explicit transaction, and its result entries carry no DATA_ID.
            var res = new List<SyncResult>();
            _unity.Resolve<IBaseInfoService>();
            var _commonMethod = _unity.Resolve<OutboundCommonMethod>();
            // Step labels by code; the Closed entry supplies the text of the operation record
            // written for each order.
            var OutStepStatus = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", _unity, null);
            // User and session are captured here because the ScopedTask work below runs in its own
            // scope and uses these values rather than reading the session itself.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            // Empty pieces are removed, so ",W1," checks and closes only W1.
            var listwaveids = waveids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                var waveList = _crud.GetByQuery<wave>(q => listwaveids.Contains(q.WAVE_ID), true, false);
                var waveDetailList = _crud.GetByQuery<wave_detail>(q => listwaveids.Contains(q.WAVE_ID), true, false);
                var shippingorderids = waveDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var pickDetailList = _crud.GetByQuery<shipping_pick_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID), true, false);
                var preallocateDetailList = _crud.GetByQuery<shipping_preallocate_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID), true, false);
                var waveidlist = new List<string>();
                foreach (var item in listwaveids)
                {
                    var detaillist = waveDetailList.Where(w => w.WAVE_ID == item).ToList();
                    var waveshippingorderids = detaillist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // The check order here differs from the list overload: preallocation first,
                    // then pick lines, and only then whether the wave is already closed.
                    if (preallocateDetailList.Where(w => waveshippingorderids.Contains(w.SHIPPING_ORDER_ID) && w.PREALLOCATED_STATUS_SC != CommonStatus.Closed && w.PREALLOCATED_QTY > 0).Any())
                    {
                        res.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_000486") });//有预配指令的不允许关闭
                    }
                    else if (pickDetailList.Where(w => waveshippingorderids.Contains(w.SHIPPING_ORDER_ID) && (w.ALLOCATED_QTY > 0 || w.PICKED_QTY > 0)).Any())
                    {
                        res.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_000487") });//有已分配/拣货状态的任务的不允许关闭
                    }
                    else
                    {
                        var waveModel = waveList.FirstOrDefault(f => f.WAVE_ID == item);
                        if (waveModel != null && waveModel.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            res.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_000485") });//波次单已关闭，不允许操作
                        }
                        else
                        {
                            waveidlist.Add(item);
                        }
                    }
                }
                if (waveidlist.Count == 0)
                {
                    return res;
                }
                // Narrowed to waves that passed, so the later loads and updates only touch orders
                // belonging to those waves.
                waveList = waveList.Where(w => waveidlist.Contains(w.WAVE_ID)).ToList();
                shippingorderids = waveDetailList.Where(w => waveidlist.Contains(w.WAVE_ID)).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var stockupDetailList = _crud.GetByQuery<shipping_stockup_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID), true, false);
                var shippingOrderDetailList = _crud.GetByQuery<shipping_order_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID), true, false);
                var shippingOrderList = _crud.GetByQuery<shipping_order>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID), true, false);
                // Pick lines of rejected waves are removed, because the list was loaded for all
                // requested waves before the checks.
                pickDetailList = pickDetailList.Where(w => shippingorderids.Contains(w.SHIPPING_ORDER_ID)).ToList();

                if (stockupDetailList.Count > 0)
                {
                    // Every stockup line of the eligible orders is closed regardless of its
                    // current status.
                    stockupDetailList.ForEach(f =>
                    {
                        f.STOCKUP_STATUS_SC = OrderStockupStatus.Closed;
                        _crud.Update(f);
                    });
                }
                if (pickDetailList.Count > 0)
                {
                    pickDetailList.ForEach(f =>
                    {
                        f.ORDER_STATUS_SC = CommonStatus.Closed;
                        _crud.Update(f);
                    });
                }
                if (shippingOrderDetailList.Count > 0)
                {
                    shippingOrderDetailList.ForEach(f =>
                    {
                        f.ORDER_STATUS_SC = CommonStatus.Closed;
                        _crud.Update(f);
                    });
                }
                if (shippingOrderList.Count > 0)
                {
                    shippingOrderList.ForEach(f =>
                    {
                        // The status before closing is kept because the later Shipped test must
                        // see the old value, not Closed.
                        int orderStatusSc = f.ORDER_STATUS_SC;
                        f.ORDER_STATUS_SC = CommonStatus.Closed;
                        // A separate query per order looks for its Closed process step; when the
                        // row exists it is marked complete with both start and end time set to
                        // now.
                        var proLis = _crud.GetByQuery<shipping_process_list>(d => d.ORDER_ID == f.SHIPPING_ORDER_ID && d.EXECUTE_OPSTEP_SC == OrderOptionStep.Closed, true, false).FirstOrDefault();
                        if (proLis != null)
                        {
                            proLis.PROCESS_STATUS = ProcessStatus.Complete;
                            proLis.EXECUTE_B_DATE = DateTime.Now;
                            proLis.EXECUTE_E_DATE = DateTime.Now;
                        }
                        f.CLOSED_DATE = DateTime.Now;
                        _crud.Update(f);
                        // Writes the order's operation record with the Closed step label from the
                        // dictionary loaded above.
                        _commonMethod.ShippingOrderOperationNew(f.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", "{1}" + OutStepStatus[OrderOptionStep.Closed.ToString()].ToString(), "Outbound_000489", _unity, _unitofWork);

                        // The DTO is built after the status change, so the ORDER_STATUS_SC sent in
                        // the messages below is already Closed.
                        var shippingDto = CommonMethod.MapData<shipping_order, ShippingOrderEditDTO>(f, new ShippingOrderEditDTO());

                        var transPort = _crud.GetByID<shipping_transport>(shippingDto.SHIPPING_ORDER_ID);
                        var tradePartner = _crud.GetByID<shipping_trade_partner>(shippingDto.SHIPPING_ORDER_ID);
                        var shippingudf = _crud.GetByID<shipping_udf>(shippingDto.SHIPPING_ORDER_ID);

                        // Transport, trade partner and UDF data are mapped onto the same DTO in
                        // this order, so a member mapped by a later source overwrites the one set
                        // by an earlier source.
                        if (transPort != null)
                        {
                            WmsAutoMapper.Mapper.Map(transPort, shippingDto);
                        }
                        if (tradePartner != null)
                        {
                            WmsAutoMapper.Mapper.Map(tradePartner, shippingDto);
                        }
                        if (shippingudf != null)
                        {
                            WmsAutoMapper.Mapper.Map(shippingudf, shippingDto);
                        }
                        // Detail lines are attached only when the order had reached Shipped or
                        // beyond before it was closed; otherwise the DTO carries no detail list.
                        if (orderStatusSc >= OrderStatus.Shipped)
                        {
                            shippingDto.ShippingOrderDetailList = shippingOrderDetailList.Where(w => w.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID).ToList().Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>();

                        }
                        // The event log is saved in a background scoped task, using the user and
                        // session captured before the loop.
                        ScopedTask.Run(taskUnity =>
                        {
                            {
                                MessageTool.SaveEventLog("WMS", C.R("Outbound_000490"), JsonConvert.JsonSerializer(shippingDto), user, userssid, null, null, null, null);
                            }
                        });
                        // Only orders whose ORDER_FROM_SC is "FromOms" and that have an outbound
                        // id send the two OMS messages below.
                        if (shippingDto.ORDER_FROM_SC == "FromOms" && !string.IsNullOrEmpty(shippingDto.OUTBOUND_ID))
                        {
                            // Evaluated before starting the task, so it reads the owner setting
                            // through this request's work context.
                            var isApiSyncTransData = CommonMethod.IsApiSyncTransData(_unity, shippingDto.OWNER_ID);
                            ScopedTask.Run(taskUnity =>
                            {
                                {
                                    // A positional argument list; its order must match what the
                                    // reader of this event expects, so items must not be
                                    // reordered.
                                    var argument = new List<string>();
                                    argument.Add("SHIPPING");
                                    argument.Add("30");
                                    argument.Add(shippingDto.OUTBOUND_ID);
                                    argument.Add(shippingDto.ORDER_STATUS_SC.ToString());
                                    argument.Add("O");
                                    argument.Add(user.UserID);
                                    argument.Add("");
                                    argument.Add("");
                                    argument.Add(isApiSyncTransData.ToString());
                                    argument.Add(shippingDto.SHIPPING_ORDER_ID);
                                    MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"), JsonConvert.JsonSerializer(argument), user, userssid, null, null, shippingDto.WH_ID, shippingDto.OUTBOUND_ID, null, true);

                                    // A second message carries the full order; the fixed fields
                                    // set after the mapping override any value the mapping placed
                                    // in the same members.
                                    var omsReq = new SCM.Message.DTO.WMSDTO.ShippingOrderMessageDTO();
                                    WmsAutoMapper.Mapper.Map(shippingDto, omsReq);
                                    if (transPort != null)
                                    {
                                        WmsAutoMapper.Mapper.Map(transPort, omsReq);
                                    }
                                    if (tradePartner != null)
                                    {
                                        WmsAutoMapper.Mapper.Map(tradePartner, omsReq);
                                    }
                                    if (shippingudf != null)
                                    {
                                        WmsAutoMapper.Mapper.Map(shippingudf, omsReq);
                                    }
                                    omsReq.OPERATION_TYPE = "O";
                                    omsReq.OMS_ORDER_STATUS = "30";
                                    omsReq.USER_ID = user.UserID;

                                    MessageTool.SaveEventLog("OMS", C.R("Outbound_000309"), JsonConvert.JsonSerializer(omsReq), user, userssid, null, null, shippingDto.WH_ID, shippingDto.OUTBOUND_ID, null, false);
                                }
                            });
                        }
                    });
                }
                // The wave updates and one "Y" entry per wave come last; the single commit saves
                // every change staged above for orders, details, stockup and pick lines, and
                // waves.
                if (waveList.Count > 0)
                {
                    waveList.ForEach(f =>
                    {
                        f.WAVE_STATUS_SC = CommonStatus.Closed.ToString();
                        _crud.Update(f);
                        res.Add(new SyncResult() { IS_OK = "Y" });
                    });
                    _unitofWork.Commit(true);
                }
            }
            catch (Exception ex)
            {
                // Any exception discards the collected entries and returns a single failure entry
                // with the exception message.
                res = new List<SyncResult>()
                {
                    new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message }
                };
            }
            return res;
        }

        /// <summary>
        /// 分配波次任务
        /// </summary>
        /// <param name="status"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public WaveQueryDTO AssignPickBy(List<string> status, string userId)
        {
            // Assigns to the logged-in user when no user id is given.
            if (string.IsNullOrEmpty(userId))
            {
                userId = LoginUser.UserID;
            }
            if (status == null)
            {
                // A null status list means only waves in status New are considered.
                status = new List<string> { WaveStatus.New.ToString() };
            }
            // Takes the not-yet-assigned wave with the lowest WAVE_ID among the given statuses;
            // when none matches, a business error is raised and nothing changes.
            var order = _crud.GetQueryableByQuery<wave>(n => status.Contains(n.WAVE_STATUS_SC) && n.IS_WAVE_ASSIGN == "N", false).OrderBy(n => n.WAVE_ID).FirstOrDefault();
            if (order == null)
            {
                throw new BusinessException(C.R("Outbound_000491"));//未找到合适的波次单
            }
            // The wave is marked assigned to the user, filled by AutoFillModelData and committed
            // before being mapped for the return value.
            order.WAVE_PICK_BY = userId;
            order.IS_WAVE_ASSIGN = "Y";
            var baseService = new BaseService();
            baseService.AutoFillModelData(order);
            _unitofWork.Commit(true);
            return WmsAutoMapper.Mapper.Map<wave, WaveQueryDTO>(order);
        }
        #endregion

        #region 波次备货
        /// <summary>
        /// 备货
        /// </summary>
        /// <param name="waveId"></param>
        public void Stockup(string waveId)
        {
            var loginUser = UserContext.GetLoginUser();
            // The calls below run in a fixed order: each check relies on what the previous one
            // guarantees, e.g. CheckOrderStatus reads _order after CheckExist, CheckTemplateInfo
            // reads Template after CheckTemplateExist, and CheckStockRule validates what
            // InitStockupRule loaded.
            SetProcessDate(waveId);
            CheckExist();
            CheckOrderStatus();
            CheckTemplateExist();
            CheckTemplateInfo();
            InitStockupRule();
            CheckStockRule(_stockupRuleDetails);

            // The stockup strategy is chosen by the template's stockup mode, which
            // CheckTemplateInfo has required to be non-empty, and receives the options set through
            // SetOptions.
            var strategy = ShippingWaveStockupModeStrategyFactory.Build(Template.WAVE_STOCKUP_MODE, _unity, _options);
            strategy.Stockup();
            // FailResults is assigned only after a successful commit; when the strategy or the
            // commit throws, the value from an earlier run remains.
            _unitofWork.Commit(true);

            FailResults = strategy.FailResults;
        }

        /// <summary>
        /// 初始化备货规则
        /// </summary>
        public void InitStockupRule()
        {
            // When the owner has no rule id nothing is loaded; on a new instance _stockupRule then
            // stays null and CheckStockRule rejects the stockup.
            if (!string.IsNullOrEmpty(Owner.STOCKUP_RULE_ID))
            {
                _stockupRule = _crud.Get<stockup_rule>(f => f.STOCKUP_RULE_ID == Owner.STOCKUP_RULE_ID, false);
                _stockupRuleDetails = _crud.GetByQuery<stockup_rule_detail>(f => f.STOCKUP_RULE_ID == Owner.STOCKUP_RULE_ID, true, false).ToList();
            }
        }

        /// <summary>
        /// 补货处理
        /// </summary>
        /// <param name="replenishment"></param>
        public void ReplenishmentComplted(replenishment replenishment)
        {
            //分摊类型不等于波次
            if (string.IsNullOrEmpty(replenishment.WAVE_ID) || string.IsNullOrEmpty(replenishment.FROM_LPN_ID))
            {
                // Only replenishments that belong to a wave and have a source LPN are processed;
                // anything else returns without changes.
                return;
            }

            //获取补货目标库位是否质量管理
            var loc = _crud.GetQueryableByQuery<location>(n => n.LOC == replenishment.TO_LOC, false).AsNoTracking().FirstOrDefault();

            // When the target location has IS_LOSE_ID "Y", the matched stockup lines lose their
            // LPN id below; an unknown location counts as no.
            bool isLoseId = loc != null && "Y".Equals(loc.IS_LOSE_ID);

            //获取库存级查询条件
            var properties = typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray();


            // Builds query conditions from the replenishment's values for every lot attribute
            // property name.
            var condition = CommonMethod.BuildConditionItems(replenishment, null, false, properties);

            //生成备货查询条件
            var stockupFields = typeof(shipping_stockup_detail).GetProperties().Select(n => n.Name).ToArray();
            // Conditions on fields that shipping_stockup_detail does not have are dropped, so the
            // dynamic Where only filters on columns that exist there.
            condition.Items = condition.Items.Where(n => stockupFields.Contains(n.Field)).ToList();


            //获取任务明细
            var items = _crud.GetQueryableByQuery<shipping_stockup_detail>(n => n.OWNER_ID == replenishment.OWNER_ID && n.SKU_ID == replenishment.SKU_ID && n.STOCKUP_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStockupStatus.New && n.LOC == replenishment.TO_LOC && n.LPN_ID == replenishment.FROM_LPN_ID, false)
                .Where(condition).ToList();

            // No matching new stockup line at the target location with this LPN means nothing to
            // update.
            if (items.Count == 0)
            {
                return;
            }

            foreach (var item in items)
            {
                // Only lines whose SSD_UDF10 is exactly "N" are switched to "Y"; other values are
                // left as they are.
                if (item.SSD_UDF10 == "N")
                {
                    item.SSD_UDF10 = "Y";
                }

                if (isLoseId)
                {
                    item.LPN_ID = string.Empty;
                }
            }

            // The updates are only staged; this method does not commit, so the caller's commit
            // saves them.
            foreach (var model in items)
            {
                _crud.Update(model);
            }
        }

        /// <summary>
        /// 备货失败的订单步骤
        /// </summary>
        public List<SyncResult> FailResults { get; private set; }
        #endregion

        #region 拣货
        /// <summary>
        /// 生成拣货任务
        /// </summary>
        /// <param name="waveId"></param>
        public void CreatePickTask(string waveId)
        {
            // Automatic change detection is turned off for the work that follows and is not turned
            // back on in this method.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            UserContext.GetLoginUser();
            SetProcessDate(waveId);
            CheckExist();
            CheckOrderStatus();
            CheckTemplateExist();
            // The factory receives only the work context; the checks above run first, so an
            // unknown or closed wave or a missing template fails before any strategy is created.
            var strategy = Common.WavePickTask.CreateWavePickTaskStrategy.CreateWavePickTaskStrategyFactory.CreateInstance(_unity);

            if (strategy == null)
            {
                // No strategy for this setup is reported with the template id in the error
                // message.
                throw new BusinessException(String.Format(C.R("Outbound_000492"), C.R("wave_template"), Template.WAVE_TEMPLATE_ID));
            }
            strategy.CreateWavePickTask();
        }

        /// <summary>
        /// 取消拣货任务
        /// </summary>
        /// <param name="waveId"></param>
        public void CancelPickTask(string waveId, List<wave_pick_task> tasks = null)
        {
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            UserContext.GetLoginUser();
            SetProcessDate(waveId);
            CheckExist();
            CheckOrderStatus();
            CheckTemplateExist();

            // The cancel strategy is created the same way as the create strategy, after the same
            // checks on the current wave.
            Common.WavePickTask.CancelWavePickTaskStrategy.ICancelWavePickTaskStrategy strategy = Common.WavePickTask.CancelWavePickTaskStrategy.CancelWavePickTaskStrategyFactory.CreateInstance(_unity);

            if (strategy == null)
            {
                throw new BusinessException(String.Format(C.R("Outbound_000492"), C.R("wave_template"), Template.WAVE_TEMPLATE_ID));
            }

            //特殊策略传递任务参数
            if (tasks != null)
            {
                // Explicit tasks can be passed only to a strategy that accepts them; any other
                // strategy makes the call fail with an error naming the template, before anything
                // is cancelled.
                var taskData = strategy as Common.WavePickTask.CancelWavePickTaskStrategy.IWavePickTaskData;
                if (!(strategy is Common.WavePickTask.CancelWavePickTaskStrategy.IWavePickTaskData))
                {
                    throw new BusinessException(String.Format(C.R("Outbound_000493"), C.R("wave_template"), Template.WAVE_TEMPLATE_ID));
                }
                taskData.SetTasks(tasks);
            }

            // With no tasks given, the strategy decides for itself which pick tasks to cancel.
            strategy.CancelWavePickTask();
        }
        #endregion

        #region 波次校验
        /// <summary>
        /// Throws when no current wave is set, e.g. when SetProcessDate was given an id that Get
        /// could not find.
        /// </summary>
        private void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
        }

        /// <summary>
        /// 检查波次是否处理状态
        /// </summary>
        private void CheckOrderStatus()
        {
            // Only Closed blocks processing; every other status passes this check.
            if (_order.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
            {
                throw new BusinessException(C.R("Outbound_000494"));
            }
        }

        /// <summary>
        /// 检查模板是否有效
        /// </summary>
        private void CheckTemplateExist()
        {
            // Throws when the template service has no template loaded for the current wave.
            if (Template == null)
            {
                throw new BusinessException(C.R("Outbound_000495"));
            }
        }

        /// <summary>
        /// 检查模板信息
        /// </summary>
        private void CheckTemplateInfo()
        {
            // Both modes are required; the stockup mode also selects the strategy in Stockup.
            if (string.IsNullOrEmpty(Template.WAVE_STOCKUP_MODE))
            {
                throw new BusinessException(C.R("Outbound_000496"));
            }

            if (string.IsNullOrEmpty(Template.WAVE_OPERATION_MODE))
            {
                throw new BusinessException(C.R("Outbound_000497"));
            }
        }

        /// <summary>
        /// 是否有正常备货规则
        /// </summary>
        public void CheckHasStockRule()
        {
            // Checks the rule details cached by InitStockupRule, so InitStockupRule must have run
            // first.
            CheckStockRule(_stockupRuleDetails);
        }

        /// <summary>
        /// 检查是否有备货规则
        /// </summary>
        /// <param name="stockupRuleDetails"></param>
        private void CheckStockRule(List<stockup_rule_detail> stockupRuleDetails)
        {
            // The rule must exist and have IS_ACTIVE exactly "Y", and it must have at least one
            // detail row; every failure raises the same message.
            if (_stockupRule == null || _stockupRule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("Outbound_000498"));
            }
            if (stockupRuleDetails == null || stockupRuleDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_000498"));
            }
        }

        /// <summary>
        /// 根据约束组过滤库位列表
        /// </summary>
        /// <param name="shipping_detail_list"></param>
        /// <param name="condetailList"></param>
        /// <param name="skurepList"></param>
        /// <returns></returns>
        public List<string> FilterPicLocation(List<v_shipping_detail_list> shipping_detail_list, List<constraints_detail> condetailList, List<sku_replenishment> skurepList)
        {
            // Returns the distinct locations of the replenishment rows whose constraint group
            // accepts the shipping details; rows without a constraint always count.
            List<sku_replenishment> searlist = null;
            // When no row has a constraint id, every row is accepted without building a condition
            // processor.
            if (skurepList.Any(n => !string.IsNullOrEmpty(n.CONSTRAINT_ID)))
            {
                searlist = new List<sku_replenishment>();
                //获取不同约束组的规则
                var consGroup = skurepList.GroupBy(n => n.CONSTRAINT_ID);
                //需要满足条件的出货单详情
                ConditionProcessor<v_shipping_detail_list> boolExpProcessor = new ConditionProcessor<v_shipping_detail_list>(_unity);
                // The shipping details are set once and then checked against each constraint
                // group's conditions in turn.
                boolExpProcessor.SetData(shipping_detail_list);

                foreach (var group in consGroup)
                {
                    var constraintId = group.Key;
                    // Rows with a null or empty constraint id are accepted directly; GroupBy puts
                    // null and empty keys into separate groups, and both are accepted.
                    if (string.IsNullOrEmpty(constraintId))
                    {
                        //当前库位未设置约束组,直接判断满足条件
                        searlist.AddRange(group);
                        continue;
                    }
                    //获取约束组CONSTRAINTS_DETAIL集合
                    var setList = condetailList.Where(s => s.CONSTRAINT_ID == constraintId).ToList();
                    // A constraint id with no detail rows raises a business error and stops the
                    // whole filter.
                    if (setList == null || !setList.Any())
                    {
                        //当前库位设置了约束组,但是约束组的值为空,不满足条件
                        throw new BusinessException("约束" + constraintId + ",CONSTRAINTS_DETAIL，不存在，检查补货设置");
                    }
                    // Each detail row becomes one condition; LINE_ID must parse as an integer for
                    // the sort order, and CONDITIONS feeds both Group and Logic.
                    boolExpProcessor.Init(setList.Select(n => new ConditionSetting()
                    {
                        SortId = Convert.ToInt32(n.LINE_ID),
                        Table = n.TABLE_NAME_SC,
                        Field = n.TABLE_FIELD,
                        Op = n.OPERATOR,
                        Val = n.VALUE,
                        Group = n.CONDITIONS,
                        Logic = n.CONDITIONS
                    }).ToList());
                    // When the shipping details satisfy the group's conditions, every row of that
                    // group is accepted.
                    if (boolExpProcessor.IsSatisfyCondition())
                    {
                        //查询出来的数据都满足条件,则此判定为这个库位满足条件
                        searlist.AddRange(group);
                    }
                }
            }
            else
            {
                searlist = skurepList;
            }
            // E.g. rows at A without a constraint, at A under a satisfied constraint and at B
            // under an unsatisfied one return just ["A"].
            return searlist.Select(n => n.LOC).Distinct().ToList();

        }
        #endregion

        #region 波次汇合
        /// <summary>
        /// 获取波次汇合区
        /// </summary>
        /// <param name="waveIDs"></param>
        public List<SyncResult> WaveAssignLocConverge(List<string> waveIDs)
        {
            // Assigns each wave a converge area. A free area is tried first; failing that,
            // occupied areas are tried in order of how few live waves hold them. Each successful
            // wave is committed on its own and reported "Y"; a wave without a match is reported
            // "N" and left unchanged.
            var waveModelList = _crud.GetByQuery<wave>(n => waveIDs.Contains(n.WAVE_ID), true, false);
            // Wave-mode areas that are free or occupied, ordered by CARGO_ORDER then area code;
            // this order decides which area GetLocConverge tries first.
            var locconverges = _crud.GetQueryableByQuery<location_converge>(n => n.LOC_CONVERGE_Mode.Equals(LocConvergeStyle.Wave) && (n.LOC_CONVERGE_STATUS.Equals(LocConvergeStatus.Free) || n.LOC_CONVERGE_STATUS.Equals(LocConvergeStatus.Occupy)), false).OrderBy(n => n.CARGO_ORDER).ThenBy(n => n.LOC_CONVERGE).ToList();
            var locConvergeList = locconverges.Select(l => l.LOC_CONVERGE);
            // Waves that currently hold one of these areas and are not shipped, cancelled or
            // closed; it is used to count each area's load and grows as waves are assigned below.
            var res = _crud.GetByQuery<wave>(n => locConvergeList.Contains(n.LOC_CONVERGE) &&
                                                  n.TOTAL_SHIPPED_QTY <= 0 &&
                                                  OrderOptionStep.Cancelled.ToString() != n.WAVE_STATUS_SC &&
                                                  OrderOptionStep.Closed.ToString() != n.WAVE_STATUS_SC, true, false).Map(new List<WaveQueryDTO>());

            // The shipping rows of all requested waves are loaded once and split per wave inside
            // the loop.
            var orderEditDtoList = _crud.GetByQuery<v_shipping_list>(n => waveIDs.Contains(n.WAVE_ID), true, false);
            var listResults = new List<SyncResult>();
            foreach (var waveModel in waveModelList)
            {
                // A wave that already has an area is rejected rather than reassigned.
                if (!string.IsNullOrEmpty(waveModel.LOC_CONVERGE))
                {
                    listResults.Add(new SyncResult() { DATA_ID = waveModel.WAVE_ID, DATA = waveModel, IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000499"), waveModel.WAVE_ID) });//波次[{0}]有汇合区，不能重新生成汇合区
                    continue;
                }
                // A wave with any picked quantity is rejected.
                if (waveModel.TOTAL_PICKED_QTY > 0)
                {
                    listResults.Add(new SyncResult() { DATA_ID = waveModel.WAVE_ID, DATA = waveModel, IS_OK = "N", ERROR_MSG = C.R("Outbound_000500") });//拣货已完成，无法生成汇合区
                    continue;
                }
                // Recomputed for every wave because the area entities are updated in place below,
                // so an area taken by an earlier wave in this call is no longer free.
                var freelocconverges = locconverges.Where(n => n.LOC_CONVERGE_STATUS.Equals(LocConvergeStatus.Free)).ToList();
                var waveOrderEditDtoList = orderEditDtoList.Where(n => waveModel.WAVE_ID.Equals(n.WAVE_ID)).ToList();
                string locConverge = GetLocConverge(freelocconverges, waveOrderEditDtoList.Map(new List<ShippingOrderEditDTO>()));


                if (string.IsNullOrEmpty(locConverge))
                {
                    // The fallback candidates are all areas in the list that are not currently
                    // free.
                    var occupylocconverges = locconverges.Except(freelocconverges).ToList();
                    // Areas are tried from the fewest held waves upwards, e.g. B holding one wave
                    // before A holding three; an occupied area with no live wave in res is not
                    // tried here.
                    foreach (var item in res.ToList().GroupBy(o => o.LOC_CONVERGE).ToDictionary(p => p.Key, p => p.Count()).OrderBy(n => n.Value))//按占用汇合区的波次数量升序
                    {
                        locConverge = GetLocConverge(occupylocconverges.Where(n => n.LOC_CONVERGE.Equals(item.Key)).ToList(), waveOrderEditDtoList.Map(new List<ShippingOrderEditDTO>()));
                        if (!string.IsNullOrEmpty(locConverge))
                        {
                            break;
                        }
                    }
                }

                // On a match the wave gets the area, and a free area becomes occupied.
                if (!string.IsNullOrEmpty(locConverge))
                {
                    waveModel.LOC_CONVERGE = locConverge;
                    _crud.Update(waveModel);

                    var locConvergeModel = locconverges.First(n => n.LOC_CONVERGE.Equals(locConverge));
                    if (locConvergeModel.LOC_CONVERGE_STATUS == LocConvergeStatus.Free)
                    {
                        locConvergeModel.LOC_CONVERGE_STATUS = LocConvergeStatus.Occupy;
                        _crud.Update(locConvergeModel);
                    }

                    // The log rides this commit, and each wave is committed on its own, so waves
                    // assigned earlier stay assigned if a later one throws.
                    OperationLog(new List<string> { waveModel.WAVE_ID }, "Outbound_000488", "OutboundInfoService_000440", "WAVE", IsSaveBaseCommit: false,IsMulitLogin:true);
                    _unitofWork.Commit(true);
                    listResults.Add(new SyncResult() { DATA_ID = waveModel.WAVE_ID, DATA = waveModel, IS_OK = "Y", ERROR_MSG = string.Format(C.R("Outbound_000501"), waveModel.WAVE_ID, locConverge) });//波次[{0}]生成成功,分配到汇合区[{1}]
                    // Adding the wave to res makes later waves in this call count it when choosing
                    // among occupied areas.
                    res.Add(waveModel.Map<wave, WaveQueryDTO>());
                }
                else
                {
                    // On failure the log is saved on its own, since IsSaveBaseCommit is passed as
                    // true.
                    OperationLog(new List<string> { waveModel.WAVE_ID }, "Outbound_000488", "OutboundInfoService_000440", "WAVE", true);
                    listResults.Add(new SyncResult() { DATA_ID = waveModel.WAVE_ID, DATA = waveModel, IS_OK = "N", ERROR_MSG = string.Format(C.R("Outbound_000502"), waveModel.WAVE_ID) });//汇合区已满，波次[{0}]无法生成成功
                }
            }
            return listResults;
        }
        /// <summary>
        /// 获取汇合区
        /// </summary>
        /// <param name="locConvergeModelList">汇合区</param>
        /// <param name="orderEditDtoList">订单</param>
        /// <returns></returns>
        public string GetLocConverge(List<location_converge> locConvergeModelList, List<ShippingOrderEditDTO> orderEditDtoList)
        {
            // Returns the first area in list order whose attributes and filters fit all the given
            // orders, or an empty string when none does.
            var locConverge = string.Empty;
            if (locConvergeModelList.Count == 0)
            {
                return locConverge;
            }
            var locConvergeList = locConvergeModelList.Select(n => n.LOC_CONVERGE);
            // The filter rows of all candidate areas are read in one query and then split per
            // area.
            var locConvergeOrderFilterModelList = _crud.GetByQuery<location_converge_order_filter>(n => locConvergeList.Contains(n.LOC_CONVERGE), true, false);
            foreach (var locConvergeModel in locConvergeModelList)
            {
                var filterConditions = locConvergeOrderFilterModelList.Where(n => n.LOC_CONVERGE.Equals(locConvergeModel.LOC_CONVERGE)).ToList();
                // Each non-empty customer, carrier, route or stop on the area must equal that
                // field on every order; e.g. an area with carrier C1 and orders for C1 and C2 is
                // skipped.
                if (!string.IsNullOrEmpty(locConvergeModel.CUSTOMER_ID) && orderEditDtoList.Any(n => !locConvergeModel.CUSTOMER_ID.Equals(n.CUSTOMER_ID)))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(locConvergeModel.CARRIER_ID) && orderEditDtoList.Any(n => !locConvergeModel.CARRIER_ID.Equals(n.CARRIER_ID)))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(locConvergeModel.ROUTE) && orderEditDtoList.Any(n => !locConvergeModel.ROUTE.Equals(n.ROUTE)))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(locConvergeModel.STOP) && orderEditDtoList.Any(n => !locConvergeModel.STOP.Equals(n.STOP)))
                {
                    continue;
                }
                // An area with no filter rows is accepted as soon as the attribute checks pass.
                if (filterConditions.Count == 0)
                {
                    locConverge = locConvergeModel.LOC_CONVERGE;
                    break;
                }
                else if (orderEditDtoList.Count != 0)
                {
                    ConditionProcessor<ShippingOrderEditDTO> boolExpProcessor = new ConditionProcessor<ShippingOrderEditDTO>(_unity);
                    boolExpProcessor.SetData(orderEditDtoList);
                    // The table name is the DTO type name in upper case, "SHIPPINGORDEREDITDTO",
                    // so the filter fields are read from the DTO.
                    boolExpProcessor.Init(filterConditions.Select(n =>
                    new ConditionSetting()
                    {
                        SortId = Convert.ToInt32(n.LINE_ID),
                        Table = nameof(ShippingOrderEditDTO).ToUpper(),
                        Field = n.FILTER_FIELD,
                        Op = n.OPERATOR,
                        Val = n.FILTER_VALUE,
                        Group = n.GROUP,
                        Logic = n.LOGIC
                    }).ToList());
                    if (boolExpProcessor.IsSatisfyCondition())
                    {
                        locConverge = locConvergeModel.LOC_CONVERGE;
                        break;
                    }
                }
            }
            return locConverge;
        }
        #endregion

        #region 发货
        /// <summary>
        /// 修改承运商(出库波次)
        /// </summary>
        /// <param name="carrierDTO">承运商信息</param>
        /// <param name="dataList">要修改的出库单列表</param>
        /// <param name="waveIds">波次集合</param>
        /// <returns></returns>
        private List<SyncResult> ModifyCarrier(ShippingOrderCarrierEditDTO carrierDTO, List<ShippingOrderCarrierByWaveInfo> dataList, string wareHouseGID, string waveIds = "")
        {
            // Runs in a child container for the given warehouse GID and uses that container's
            // repository and unit of work, not this service's.
            using (var scope = UnityTool.GetCreateChildContainer(wareHouseGID))
            {
                var crud = scope.Resolve<CrudRepositoryBase>();
                var unitofWork = scope.Resolve<UnitOfWork<scmwmsContext>>();
                var shippingOrderIds = dataList.Select(d => d.ShippingOrderId).ToArray();

                var shippingOrder = crud.GetByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), true, false);
                var shippingOrderTradePartner = crud.GetByQuery<shipping_trade_partner>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID), true, false);

                // waveIds is a single string, so this is a substring test: a wave matches when its
                // id occurs inside the string, e.g. "W1,W2" matches W1 and W2.
                var waveList = crud.GetByQuery<wave>(o => waveIds.Contains(o.WAVE_ID), true, false);

                var results = new List<SyncResult>();

                var messageTool = scope.Resolve<MessageTool>();
                // The event code is registered before the loop that posts one standard event per
                // wave.
                messageTool.RegisterStandardPostEventCode(StandardPostEventCode.WAVE_POST_MODIFY_CARRIER);

                foreach (var waveModel in waveList)
                {
                    waveModel.CARRIER_ID = carrierDTO.CARRIER_ID;//承运商代码
                    waveModel.CARRIER_NAME = carrierDTO.CARRIER_NAME;
                    crud.Update(waveModel);

                    // The key value is the warehouse GID when one is given, otherwise the wave id
                    // itself.
                    messageTool.SaveStandardPostEventLog(new zv<string, string>(waveModel.WAVE_ID, string.IsNullOrEmpty(wareHouseGID) ? waveModel.WAVE_ID : wareHouseGID), waveModel.WAVE_ID);
                }

                // Each entry starts as "N" and becomes "Y" only after its commit; the wave updates
                // above have no commit of their own and are saved by the first commit reached in
                // this loop.
                foreach (var item in dataList)
                {
                    var curCr = new SyncResult();
                    curCr.DATA_ID = item.WaveId;
                    curCr.DATA_LINE_ID = item.ShippingOrderId;
                    curCr.IS_OK = "N";
                    results.Add(curCr);
                    var order = shippingOrder.FirstOrDefault(o => o.SHIPPING_ORDER_ID == item.ShippingOrderId);
                    if (order == null)
                    {
                        curCr.ERROR_MSG = C.R("Outbound_000503");//出库单未找到
                        continue;
                    }
                    // Relies on the numeric order of the status codes: PartWeighted or any later
                    // status blocks the change.
                    if (order.ORDER_STATUS_SC >= OrderStatus.PartWeighted)
                    {
                        curCr.ERROR_MSG = C.R("Outbound_000504");//该出库单已经开始称重复核，不允许修改
                        continue;
                    }
                    var orderTradePartner = shippingOrderTradePartner.FirstOrDefault(p => p.SHIPPING_ORDER_ID == item.ShippingOrderId);
                    if (orderTradePartner == null)
                    {
                        curCr.ERROR_MSG = C.R("Outbound_000505"); //出库单贸易伙伴明细未找到
                        continue;
                    }
                    try
                    {
                        // The carrier fields are copied onto the trade partner row, and each order
                        // is committed on its own, so one failing order does not undo the others.
                        carrierDTO.Map(orderTradePartner);
                        crud.Update(orderTradePartner);
                        unitofWork.Commit(true);
                        curCr.IS_OK = "Y";
                    }
                    catch (Exception ex)
                    {
                        curCr.ERROR_MSG = string.Format(C.R("Outbound_000506"), ex.Message);
                    }
                }
                return results;
            }
        }
        #endregion

        #region 波次临时退单
        /// <summary>
        /// 波次临时退单
        /// </summary>
        /// <param name="orderids"></param>
        /// <returns></returns>
        public List<SyncResult> WaveRecallOrder(List<string> orderids)
        {
            // Each order is recalled independently; business errors keep their message code, and
            // other errors keep only the message.
            List<SyncResult> res = new List<SyncResult>();
            foreach (var sOid in orderids)
            {
                try
                {
                    _sonyService.WaveRecallOrder(sOid);
                    res.Add(new SyncResult() { IS_OK = "Y", DATA_ID = sOid });
                }
                catch (BusinessException bex)
                {
                    res.Add(new SyncResult() { IS_OK = "N", DATA_ID = sOid, ERROR_MSG = bex.Message, ERROR_MSG_CODE = bex.MesssageCode });
                }
                catch (Exception ex)
                {
                    res.Add(new SyncResult() { IS_OK = "N", DATA_ID = sOid, ERROR_MSG = ex.Message });
                }
            }
            return res;
        }
        #endregion

        #region 锁丝分单
        /// <summary>
        /// 回传锁丝UDF1
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="udf1">锁丝客户</param>
        public void UpdateWaveUdf1(string waveId, string udf1)
        {
            // Only UDF1 is filled in the settings passed on.
            _sonyService.UpdateWaveUdfFields(waveId, new UDFSettingDTO { UDF1 = udf1 });
        }
        #endregion

        /// <summary>
        /// 获取未执行的波次数据
        /// </summary>
        public List<wave> SearchOpenWaves()
        {
            // New waves are kept unless a wave_status row with a status other than New has a start
            // date.
            string openStatus = WaveStatus.New.ToString();
            List<wave> openOrders = _crud.GetByQuery<wave>(n => n.WAVE_STATUS_SC == openStatus, true, true).ToList();
            //过滤掉不是未执行的订单
            string[] waveIds = openOrders.Select(n => n.WAVE_ID).ToArray();

            // Finds waves that have already started a later step, e.g. a New wave with a started
            // status row for another step is dropped.
            List<string> notOpenWaveIds = _crud.GetQueryableByQuery<wave_status>(n => waveIds.Contains(n.WAVE_ID) && n.STATUS != WaveStatus.New && n.EXECUTE_B_DATE != null, false).AsNoTracking().GroupBy(n => n.WAVE_ID).Select(n => n.Key).Distinct().ToList();
            if (notOpenWaveIds.Count > 0)
            {
                openOrders = openOrders.Where(n => !notOpenWaveIds.Contains(n.WAVE_ID)).ToList();
            }
            return openOrders;
        }

        /// <summary>
        /// Runs the dynamic query, then keeps only waves that have an unfinished status row (no end
        /// date) in one of the given statuses; when no wave has one, the result is empty rather
        /// than unfiltered.
        /// </summary>
        public List<wave> Search(QueryModel search, List<int> partFlowStatus)
        {
            var listWaves = _crud.GetQueryableByQuery<wave>().AsNoTracking().Where(search).ToList();
            string[] waveIds = listWaves.Select(n => n.WAVE_ID).ToArray();
            List<string> partFlowStatusWaveIds = _crud.GetQueryableByQuery<wave_status>(n => waveIds.Contains(n.WAVE_ID) && partFlowStatus.Contains(n.STATUS) && n.EXECUTE_E_DATE == null, false).AsNoTracking().GroupBy(n => n.WAVE_ID).Select(n => n.Key).Distinct().ToList();
            if (partFlowStatusWaveIds.Count > 0)
            {
                listWaves = listWaves.Where(n => partFlowStatusWaveIds.Contains(n.WAVE_ID)).ToList();
            }
            else
            {
                listWaves.Clear();
            }
            return listWaves;
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<wave> SearchWaves(SearchParameters search,string sqlWhere)
        {
            // Pages the waves with the given parameters and the extra SQL condition.
            return _crud.GetByPage<wave>(search,sqlWhere).ToList();
        }

        #region 波次准出改为多出库单新增

        /// <summary>
        /// 拣货/指令完成后自动生成出库单相关逻辑(含手持拣货和大小单那边通知逻辑) 波次准出(发货)
        /// </summary>
        /// <param name="waveIdList">波次集合列表</param>
        /// <param name="orderIdList">订单明细</param>
        /// <returns></returns>
        public List<SyncResult> ShippingWaveAccordingWithOrder(List<string> waveIdList, List<string> orderIdList)
        {
            // Ships whole waves one by one under a per-wave lock. A failure in one wave becomes an
            // "N" entry for that wave and the loop goes on. After each wave a progress line is
            // appended to a shared cache entry.
            var result = new List<SyncResult>();
            if (waveIdList == null || !waveIdList.Any())
            {

                result
                      .Add(new SyncResult
                      {
                          IS_OK = "N",
                          ERROR_MSG = C.R("Outbound_001152")
                      });
                return result;
            }
            foreach (var waveId in waveIdList)
            {
                var singleResult = new List<SyncResult>();
                // The lock is keyed by this method's name and the wave id and uses NoWait; it
                // expires after 3600000 ms, one hour, and Lock runs before the try, so an
                // exception from it leaves the method.
                using (var shipWaveLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingWaveAccordingWithOrder", waveId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                {
                    shipWaveLock.SetWhId(CommonMethod.GetWhGid(_unity));
                    shipWaveLock.SetExpireTime(3600000);
                    shipWaveLock.Lock();
                    try
                    {
                        // The query is composed on the server; a non-empty order list narrows it
                        // to those orders of the wave.
                        var waveDetailList = _crud.GetQueryableByQuery<wave_detail>(p => p.WAVE_ID == waveId, false);
                        if (orderIdList != null && orderIdList.Any())
                        {
                            waveDetailList = waveDetailList.Where(p => orderIdList.Contains(p.SHIPPING_ORDER_ID));
                        }
                        var shippingOrderIds = waveDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                        // A wave with no matching orders throws here and is reported as a failure
                        // for that wave.
                        CheckShippedOrderExists(shippingOrderIds);
                        // Statuses from part picked up to order loading; only orders in one of
                        // these and with picked quantity are shipped.
                        var statusShippingList = new List<int> { OrderStatus.Picked, OrderStatus.PartPicked, OrderStatus.PartReviewed, OrderStatus.Reviewed, OrderStatus.PartHands, OrderStatus.Hands, OrderStatus.PartWeighted, OrderStatus.Weighted, OrderStatus.PartShipped, OrderStatus.PartOrderLoading, OrderStatus.OrderLoading };
                        //查询拣货明细和订单状态
                        var shippingList = _crud.GetQueryableByQuery<shipping_order>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID) && p.TOTAL_PICKED_QTY > 0 && statusShippingList.Contains(p.ORDER_STATUS_SC), false).Select(p => p.SHIPPING_ORDER_ID).ToList();
                        // With the queue switch on, orders are only queued; the container update
                        // below runs only on the direct path.
                        if (CommonMethod.IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction.Ship, _unity))
                        {   //走异步队列处理 入列返回成功

                            var shippingAppService = _unity.Resolve<ShippingAppService>();
                            var shippingSerivce = _unity.Resolve<IShippingService>();
                            //新增统一发货
                            var shippingWaveRes = shippingAppService.ShippingWholeOrderNew(shippingList);
                            singleResult.AddRange(shippingWaveRes);

                            // Any "N" result fails the wave with a message of the form
                            // "id[msg],id[msg]".
                            if (shippingWaveRes != null)
                            {
                                //获取队列入列报错
                                if (shippingWaveRes.Any(p => p.IS_OK == "N"))
                                    throw new BusinessException(C.R(string.Join(",", shippingWaveRes.Where(p => p.IS_OK == "N")
                                        .Select(p => p.DATA_ID + "[" + p.ERROR_MSG + "]").ToArray())));
                            }
                        }

                        else
                        {
                            //旧发货代码
                            if (shippingList != null && shippingList.Any())
                            {
                                var baseInfoS = _unity.Resolve<BaseInfoService>();
                                //自动传入后让其自动出库并取消拣货任务
                                var shipResult = baseInfoS.ShippingAccordingWithOrder(shippingList);
                                singleResult.AddRange(shipResult);

                                if (shipResult != null)
                                {
                                    if (shipResult.Any(p => p.IS_OK == "N"))
                                        throw new BusinessException(C.R(string.Join(",", shipResult.Where(p => p.IS_OK == "N")
                                        .Select(p => p.DATA_ID + "[" + p.ERROR_MSG + "]").ToArray())));
                                }

                            }
                            // Turns automatic change detection back on, since the pick-task
                            // methods of this class turn it off on the same context.
                            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                            LogEx.LogInfo($"波次单[{waveId}]准备更新容器状态开始");
                            // Containers are shipped only when no order of the wave remains
                            // shippable with picked quantity.
                            var list = _crud.GetQueryableByQuery<shipping_order>(p => p.WAVE_ID == waveId && p.TOTAL_PICKED_QTY > 0 && statusShippingList.Contains(p.ORDER_STATUS_SC), false).Select(p => p.SHIPPING_ORDER_ID).ToList();
                            if (!list.Any())
                            {
                                // Containers that are already shipped, partly shipped or closed
                                // are left out.
                                var containerStatusList = new List<int> { ShippingContainerStatus.Shipped, ShippingContainerStatus.PartShipped, CommonStatus.Closed };
                                var containerList = _crud.GetQueryableByQuery<v_shipping_contaier_detail_c>(p => p.WAVE_ID == waveId && !containerStatusList.Contains(p.STATUS.Value), false);
                                var shippingContainerIds = containerList.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                                if (shippingContainerIds != null && shippingContainerIds.Count > 0)
                                {
                                    LogEx.LogInfo($"波次单[{waveId}]更新容器状态开始");
                                    var containerService = _unity.Resolve<ShippingContainerService>();
                                    // Auto commit is turned off so every container change is saved
                                    // by the single commit after the loop.
                                    containerService.DisabledAutoCommit();
                                    var containerList2 = _crud.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), true, false);
                                    var containerStatusList2 = _crud.GetByQuery<shipping_container_status>(n => shippingContainerIds.Contains(n.ORDER_ID), true, false);
                                    containerService.SetContainerStatus(containerStatusList2);
                                    foreach (var container in containerList2)
                                    {
                                        containerService.SetShippingContainer(container);
                                        // The status check is disabled before each Shipped call.
                                        containerService.IsCheckStatus = false;
                                        containerService.Shipped();
                                    }
                                    _unitofWork.Commit(true);
                                    LogEx.LogInfo($"波次单[{waveId}]更新容器状态结束");
                                }
                            }
                        }
                        // The wave log is saved at once with the current login user.
                        OperationLog(new List<string> { waveId }, "Outbound_000488", "OutboundInfoService_000444", "WAVE", IsSaveBaseCommit: true, IsMulitLogin: true);

                        result.Add(new SyncResult { DATA_ID = waveId, IS_OK = "Y" });

                    }
                    catch (Exception ex)
                    {
                        // The exception is logged in full, and the entry keeps only its message.
                        LogEx.LogInfo(C.R($"波次单[{waveId}]发货失败,失败原因:" + JsonConvert.JsonSerializer(ex)));

                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = waveId,
                            DATA_LINE_ID = "0",
                            IS_OK = "N",
                            ERROR_MSG = C.R($"波次单[{waveId}]发货失败,失败原因:" + ex.Message)
                        });
                    }

                }
                //记录每个波次的发货处理进度

                var key = _wh.WH_GID + string.Join(",", waveIdList.OrderBy(p => p));
                // Lists only this wave's failed results as "[id](msg)" joined by commas; it stays
                // empty on success.
                var errMsg = string.Empty;
                if (singleResult != null && singleResult.Any())
                {
                    errMsg = string.Join(",", singleResult.Where(s => s.IS_OK == "N").Select(p => $"[{p.DATA_ID}]({p.ERROR_MSG})").ToList());
                }
                var standLog = _unity.Resolve<WaveStockupService>().GetWaveShippingProcess(new List<string> { waveId });
                // Formats the wave id, the success and waiting counts from GetWaveShippingProcess,
                // and the error text.
                var msg = string.Format(C.R("Outbound_001154"), waveId, standLog.SUCESS_COUNT, standLog.WAIT_COUNT, errMsg);
                //往缓存中插入
                var cache = CacheManager.GetCache();
                // Appends to one entry keyed by the warehouse GID plus all ids of this call sorted
                // and comma-joined, e.g. G1 with ["W2","W1"] gives "G1W1,W2"; each message ends
                // with ";".
                var value = cache.Get<string>(key, true) + msg;
                cache.Set<string>(key, value + ";");
            }
            return result;
        }

        /// <summary>
        /// Throws when the wave yields no orders to ship, which the caller turns into a failure for
        /// that wave.
        /// </summary>
        private void CheckShippedOrderExists(List<string> shippingOrderIdList)
        {
            if (shippingOrderIdList == null || !shippingOrderIdList.Any())
            {
                throw new BusinessException(C.R("Outbound_001153"));
            }
        }


        #endregion

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            // Every dependency comes from the same work context, so the repository, unit of work
            // and services share one data context.
            _crud = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            _sonyService = _unity.Resolve<SonyService>();
            _templateService = _unity.Resolve<WaveTemplateService>();
            // Warehouse config whose WH_GID prefixes the shipping progress cache key.
            _wh = _unity.GetWh();
        }

        /// <summary>
        /// 操作日志: one operation row per wave; IsSaveBaseCommit saves at once (otherwise with the
        /// caller's unit of work), IsMulitLogin records the current login user on the rows. A logging
        /// failure never fails the caller's operation.
        /// </summary>
        private void OperationLog(List<string> ids, string operationName, string type, string operationType, bool IsSaveBaseCommit = true, bool IsMulitLogin = false)
        {
            try
            {
                var service = _unity.Resolve<SCM.WMS7.Service.IService.IShippingOperationService>();
                // Only when asked, the service is given the current login user before rows are
                // added.
                if (IsMulitLogin)
                {
                    service.SetUserInfo(Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser());
                }
                service.AddOperationInfoNew(ids, string.Empty, operationName, string.Empty, type, operationType, _unity.GetWhGid());
                // Rows are inserted first; when IsSaveBaseCommit is false, saving them is left to
                // the caller's commit.
                service.InsertOperation();
                if (IsSaveBaseCommit)
                {
                    service.Save();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only and are not rethrown.
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }
    }
}
