/*
 * Builds one wave from a hand-picked list of shipping orders under a chosen wave template, and
 * keeps a readable report of the outcome. A caller sets the template id and order ids through
 * SetParam and may pass options through SetOptions. It then runs CreateWave and reads the report
 * with GetWaveExecPorcessInfo and the waved orders with GetProcessSuccessOrder. CreateWave locks
 * each order, reloads the template and orders, drops orders that fail the checks and
 * auto-allocates the rest. For the orders that allocated, it saves a wave, its detail and status
 * rows, a wave log and order process updates. Instance fields carry state between these steps, so
 * SetParam must run before CreateWave, and each SetParam call starts a fresh run.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.OB;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using OutboundInfoService;
using Quantum.Applications.QuantumLock;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Service.CustomsDeclaration.Sony
{
    /// <summary>
    /// 手工组波工具
    /// </summary>
    public partial class ManualCreateWave
    {
        /// <summary>
        /// Work context used to resolve services and read cached settings; it is also the source of
        /// the warehouse held in _whModel.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Warehouse of the context, read once in the constructor; its WH_GID goes on the locks and
        /// on the wave, detail, status and log rows written here.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        private CacheShippingOrderRelatedData shippingRelatedData;
        /// <summary>
        /// 波次模板
        /// </summary>
        private wave_template waveTemplate;
        /// <summary>
        /// 订单
        /// </summary>
        private List<v_shipping_list> orders;
        /// <summary>
        /// Order ids to wave; CreateWave narrows it to the orders that passed the checks, and
        /// BuildMessage later overwrites it with the ids that failed allocation.
        /// </summary>
        private List<string> orderIds;

        /// <summary>
        /// 波次模板 waveTemplateId
        /// </summary>
        private string waveTemplateId;
        /// <summary>
        /// Set through SetOptions and read only through the Options property, which substitutes a
        /// default instance while it is null.
        /// </summary>
        private WaveTemplateOptions _options;
        /// <summary>
        /// Outbound helper that receives the B2B/B2C flag and checks the template type in
        /// CheckWaveTemplate.
        /// </summary>
        private OutboundFunction _function;
        /// <summary>
        /// Number generator that issues the wave id; it is called only when at least one order
        /// allocated.
        /// </summary>
        private NextNumGenService _nextNumberGenService;

        /// <summary>
        /// Logged-in user, fetched from UserContext on first use and cached in _user; it stamps
        /// process rows and the first two wave status rows.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Must run before CreateWave: InitData creates the report buffer, the failed-id list and
        /// the success list that CreateWave writes to, and replaces any state from an earlier run.
        /// </summary>
        public void SetParam(string waveTemplateId, List<string> orderIds)
        {
            // 订单
            this.orderIds = orderIds;

            // 波次模板Id
            this.waveTemplateId = waveTemplateId;

            InitData();
        }
        /// <summary>
        /// Repository used for every read and write in this class.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ManualCreateWave(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
            // The warehouse is captured here and never reassigned, so an instance keeps working in
            // the warehouse current at construction.
            this._whModel = CommonMethod.GetWh(unity);
            this._function = unity.Resolve<OutboundFunction>();
            this._nextNumberGenService = NextNumGenService.GetInstance();
        }
        /// <summary>
        /// 订单预检查结果
        /// </summary>
        private List<SyncResult> checkResult;

        /// <summary>
        /// Fills checkResult with one entry per broken rule, so one order can collect several
        /// messages (for example cancelled and not measured) that BuildCreateWaveInfo later joins.
        /// An order missing from the loaded list gets only the "does not exist" entry, keyed by the
        /// requested id. Nothing here stops the run; CreateWave removes every id that has an entry.
        /// </summary>
        private void CheckOrder()
        {
            // When this setting switch is on, orders of SKU owner SCN with an empty SO_UDF32 are
            // refused.
            bool isWmsLocatorPick = CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-Sony-10007", null);

            checkResult = new List<SyncResult>();

            string orderUsedId = string.Empty;
            foreach (var orderId in orderIds)
            {
                var item = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);

                if (item == null)
                {
                    checkResult.Add(new SyncResult()
                    {
                        DATA_ID = orderId,
                        ERROR_MSG = C.R("订单" + orderId + " 不存在或已删除")
                    });
                    continue;
                }

                // Messages show the external order id when there is one and the internal id
                // otherwise; DATA_ID stays the internal id so CreateWave can filter by it.
                orderUsedId = string.IsNullOrEmpty(item.EXTERNAL_ORDER_ID) ? item.SHIPPING_ORDER_ID : item.EXTERNAL_ORDER_ID;

                if (item.ORDER_STATUS_SC == CommonStatus.Cancelled)
                {
                    checkResult.Add(new SyncResult()
                    {
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        ERROR_MSG = C.R("订单" + orderUsedId + " 已取消")
                    });

                }
                if ("已冻结".Equals(item.SO_UDF21))
                {
                    checkResult.Add(new SyncResult()
                    {
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        ERROR_MSG = C.R("订单" + orderUsedId + " 已冻结")
                    });
                }
                // Unlike the frozen test, this fails whenever SO_UDF22 is not exactly the measured
                // value, null included.
                if ("已测量" != item.SO_UDF22)
                {
                    checkResult.Add(new SyncResult()
                    {
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        ERROR_MSG = C.R("订单" + orderUsedId + " 未测量")
                    });
                }
                // IS_WAVE "Y" marks an order that already belongs to a wave, so it is refused
                // here.
                if ("Y" == item.IS_WAVE)
                {
                    checkResult.Add(new SyncResult()
                    {
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        ERROR_MSG = C.R("订单" + orderUsedId + " 已组波")
                    });
                }
                if (isWmsLocatorPick && item.SKU_OWNER_ID == "SCN" && string.IsNullOrEmpty(item.SO_UDF32))
                {//32不为空 已标记
                    checkResult.Add(new SyncResult()
                    {
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        ERROR_MSG = C.R("订单" + orderUsedId + " 未标记AutoSorting")
                    });
                }
            }
        }

        /// <summary>
        /// Ids of orders left out of the wave: check failures first, then the allocation failures
        /// that BuildCreateWaveInfoNew adds; its count is the failure total in the report header.
        /// </summary>
        private List<string> checkErrorOrderIds;

        /// <summary>
        /// 缓存波次执行的过程Info
        /// </summary>
        private StringBuilder sb;
        private readonly string newLine = Environment.NewLine;

        /// <summary>
        /// Loads the template and orders before any lock is taken; CreateWave reloads both after
        /// locking, so these copies are only a first snapshot.
        /// </summary>
        private void InitData()
        {
            waveTemplate = _repo.GetByID<wave_template>(waveTemplateId);
            orders = _repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, true);
            checkErrorOrderIds = new List<string>();
            this._successOrders = new List<shipping_order>();
            sb = new StringBuilder();
        }
        /// <summary>
        /// 检查波次
        /// </summary>
        private void CheckWaveTemplate()
        {
            //必须勾选上波次先分配，否则波次执行按顺序暂存明细失败回滚
            if ("Y" != waveTemplate?.IS_WAVE_AFTER_ALLOCATE)
            {
                // A missing template also ends up here, because waveTemplate?. yields null and
                // null is not "Y".
                throw new BusinessException($"波次模板{waveTemplateId},未勾选波次优先");
            }
            if ("Y" != waveTemplate?.IS_ACTIVE)
            {
                throw new BusinessException(C.R("WAVE_TEMPLATE") + "," + waveTemplate?.WAVE_TEMPLATE_ID + ",未启用");
            }
            // Without a SetOptions call, the default WaveTemplateOptions values decide the B2B/B2C
            // flag and the standard-template check.
            _function.SetIsB2BExecWave(this.Options.IsB2BOrB2CExec);
            _function.CheckNonStandardWaveTemplateType(waveTemplate, Options.IsStandardWaveTemplateExec);
        }
        /// <summary>
        /// 生成波次单
        /// </summary>
        public void CreateWave()
        {
            // All locks of this run share one proxy, and the finally block disposes it on every
            // exit path, including exceptions thrown by the checks.
            QuantumLockManagerProxy proxy = QuantumLockManagerProxy.GetQuantumLockManager("CreateWave");
            try
            {
                var whId = _whModel.WH_GID;
                proxy.SetWhId(whId);
                foreach (var orderId in this.orderIds)
                {
                    // Each order id gets its own Init and Lock call, all under this warehouse and
                    // tagged with the template id.
                    proxy.Init(orderId, null, QuantumLockManagerProxy.LockCondition.AND, null, $"WaveTemplate:{waveTemplateId}");
                    proxy.Lock();
                }

                //在订单上锁的时候，取波次信息
                waveTemplate = _repo.GetByID<wave_template>(waveTemplateId);
                orders = _repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, true);

                //检查波次
                CheckWaveTemplate();

                //检查订单
                CheckOrder();

                // Failed orders are dropped and their messages reported before allocation starts.
                // For example, ids A, B, C with B cancelled and frozen give two B entries,
                // checkErrorOrderIds [B] and orderIds [A, C].
                if (checkResult.Any())
                {
                    checkErrorOrderIds = checkResult.Select(n => n.DATA_ID).Distinct().ToList();
                    orderIds = orderIds.Where(n => !checkErrorOrderIds.Contains(n)).ToList();

                    this.BuildCreateWaveInfo();
                }

                // When no order survives, the header is written with an empty wave id and zero
                // successes, and nothing is saved.
                if (!orderIds.Any())
                {
                    BuildCreateWaveInfoHeard("");
                    return;
                }

                //分配订单
                var allocatedResult = this.AllocationOrder(this.orderIds);

                UnitOfWorkExtension.Reset(this._unitofWork);
                // Allocation can return several results for one order, so ids are deduplicated;
                // only orders with a "Y" result enter the wave.
                var successOrderIds = allocatedResult.Where(n => n.IS_OK == "Y").Select(n => n.DATA_ID).Distinct().ToList();


                var waveId = string.Empty;

                // When nothing allocated, no wave id is drawn and no wave is saved; BuildMessage
                // then reports with an empty wave id.
                if (successOrderIds.Any())
                {
                    //波次单号
                    waveId = this._nextNumberGenService.GenNextNumStr("WAVE", null);

                    // The waved orders are loaded as shipping_order rows so ProcessOrder can set
                    // their WAVE_ID. The wave log built next gets a TRANSACTION_ID made of the
                    // current time to ten-thousandths of a second plus two digits from
                    // Random.Next(0, 99); for example, 7 is padded to "07".
                    this._successOrders = this._repo.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, successOrderIds, false);

                    //构建波次单
                    var waveLog = new wave_log()
                    {
                        TRANSACTION_ID = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0'),
                        WH_ID = whId,
                        WAVE_IDENTITY = DateTime.Now.ToString("yyyyMMddHHmmssffff"),
                        WAVE_EXECUTE_DATE = DateTime.Now,
                        WAVE_TEMPLATE_ID = waveTemplate.WAVE_TEMPLATE_ID,
                        WAVE_TEMPLATE_NAME = waveTemplate.WAVE_TEMPLATE_NAME,
                        WAVE_QUERY_ORDER_COUNT = _successOrders.Count,
                        WAVE_GEN_ORDER_COUNT = _successOrders.Count
                    };

                    // logdic maps step numbers 0 to 4 to lists of log lines for LogBusiness2, and
                    // i counts the keys.
                    var tempList = new List<string>();
                    var i = 0;
                    var logdic = new Dictionary<int, List<string>>();
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000230"), true, waveTemplate.WAVE_TEMPLATE_ID);
                    logdic.Add(i++, tempList);

                    tempList = new List<string>();
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000231")/*组波方式*/, true);
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000233") + ":<b style='color:red'>{0}</b>"/*组波数量*/, false, this._successOrders.Count.ToString());
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000234") /*后台执行结果*/, true);
                    logdic.Add(i++, tempList);

                    tempList = new List<string>();
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000235") /*创建波次单：是否波次后置*/, true, waveTemplate.IS_WAVE_AFTER_ALLOCATE);
                    logdic.Add(i++, tempList);

                    //显示非标转换次数
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000258"), true);
                    // SaveWaveDatas commits the wave, its details and its statuses on its own; the
                    // order updates from ProcessOrder and the wave log go into the second commit
                    // below.
                    var waveModel = this.SaveWaveDatas(waveId, waveLog);
                    tempList = new List<string>();
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000261"), true);
                    this.ProcessOrder(waveModel);
                    _repo.Insert<wave_log>(waveLog);
                    //处理波次单相关的信息（创建时相关信息的变更）
                    _unitofWork.Commit(true);

                    logdic.Add(i++, tempList);

                    tempList = new List<string>();
                    CommonMethod.InsertLog(tempList, C.R("OutboundInfoService_000263")/*异步 日志处理*/, true);
                    logdic.Add(i++, tempList);

                    //创建单据日志
                    _unity.Resolve<MessageTool>().SaveUdfPostEventLog("波次单生成", new { BillNo = waveId, WhId = whId }, waveId, "CreateWave", null);
                    // The event log saved through MessageTool is committed through the
                    // UnitOfWorkWrap resolved here before the asynchronous task sends it.
                    _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
                    new TaskContextWithWh(_unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });

                    // Copied to a local so the logging lambda captures the id string rather than
                    // the wave log entity.
                    string transactionId = waveLog.TRANSACTION_ID;

                    MultiTaskFactory.RunTask(() =>
                    {
                        CommonMethod.LogBusiness2(transactionId, logdic, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                    });
                }


                // Runs whether or not a wave was saved, so the report header is always written,
                // after the allocation failures are added.
                BuildMessage(allocatedResult.Where(n => n.IS_OK == "N").ToList(), waveId);
            }
            finally
            {
                if (proxy != null)
                {
                    proxy.Dispose();
                }
            }
        }



        /// <summary>
        /// Allocates the orders (the standard automatic allocation); one result per outcome, keyed by
        /// order id.
        /// </summary>
        private List<SyncResult> AllocationOrder(List<string> orderIds)
        {
            // The ids are passed as one comma-joined string; for example, ["A", "B"] becomes
            // "A,B".
            return _unity.Resolve<SCM.WMS7.Service.OutboundInfoService>().AutoAllocate(string.Join(",", orderIds), _whModel, _unity);
        }

        /// <summary>
        /// Sets WAVE_UDF1 to "Y" only when a pick detail of these orders sits at location LIKU and
        /// location LIKU exists with category ASRS; otherwise the field keeps its value. Neither
        /// query runs until Any is called.
        /// </summary>
        private void FillLikuFlag(wave waveModel, List<string> tempOrderIds)
        {
            //分流LIKU位置
            string likuLoc = "LIKU";
            var pickDetailLocIsLiku = _repo.GetQueryableByQuery<shipping_pick_detail>(n => tempOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.LOC == likuLoc, false);
            var hasLiKuLocation = _repo.GetQueryableByQuery<location>(n => n.LOC == likuLoc && n.LOC_CATEGORY_SC == "ASRS", false);

            if (pickDetailLocIsLiku.Any() && hasLiKuLocation.Any())
            {
                waveModel.WAVE_UDF1 = "Y";
            }
        }
        /// <summary>
        /// Collects the orders whose allocation failed, reads their detail lines and adds per-line
        /// shortage text, then inserts the summary header at the top of the report. Failed ids that
        /// are not in the loaded order list are skipped. orderIds is overwritten with the failed
        /// ids, and the detail query reads that field.
        /// </summary>
        private void BuildMessage(List<SyncResult> allocatedResult, string waveId)
        {
            var tempOrderIds = allocatedResult.Where(n => n.IS_OK == "N").Select(n => n.DATA_ID).Distinct().ToList();
            var orderList = orders.Where(n => tempOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            if (orderList.Any())
            {
                this.orderIds = orderList.Select(n => n.SHIPPING_ORDER_ID).ToList();
                var detailList = _repo.GetByQuery<v_shipping_detail_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, true);

                this.BuildCreateWaveInfoNew(orderList, detailList, allocatedResult);
            }
            this.BuildCreateWaveInfoHeard(waveId);
        }

        /// <summary>
        /// 更新订单 订单使用情况表
        /// </summary>
        /// <param name="waveModel"></param>
        private void ProcessOrder(wave waveModel)
        {
            // Stamps each waved order with the new wave id; CreateWave writes these changes with
            // the commit it runs after this method.
            foreach (var a in this._successOrders)
            {
                a.WAVE_ID = waveModel.WAVE_ID;
                CommonMethod.AutoFillModelData(a, this._unity);
            }

            //获取订单工序表数据(注：wms每新增一次组波，波次ID就会自增，那么拿新的波次ID只可能拿到本次新增的订单，不会跟前面的重复，所以这种方式拿订单工序没问题)
            var tempOrderIds = _successOrders.Select(n => n.SHIPPING_ORDER_ID).ToList();
            // Both process tables are read for the waved orders only; their rows are changed in
            // memory and, for large-sales waves, some are deleted.
            var shippingProcessList = _repo.GetByQuery<shipping_process>(x => tempOrderIds.Contains(x.ORDER_ID), true, false);
            var shipProcListlist = _repo.GetByQuery<shipping_process_list>(x => tempOrderIds.Contains(x.ORDER_ID), true, false);

            //顺便也补充了 OUTBOUND_PROCEED_LIST 的更新
            if (waveModel.WAVE_TYPE == "LargeSales")
            {
                // Large-sales waves drop the review, weighing and handover steps. The matching
                // process list rows are deleted, each order flow is rebuilt from the remaining
                // rows, and the three per-order flags are set to "N".
                foreach (var item in shipProcListlist)
                {
                    if (item.EXECUTE_OPSTEP_SC == OrderOptionStep.Review || item.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight || item.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands)
                    {
                        _repo.Delete(item);
                    }
                }

                var tempList = shipProcListlist.FindAll(x =>
                {
                    return x.EXECUTE_OPSTEP_SC != OrderOptionStep.Review && x.EXECUTE_OPSTEP_SC != OrderOptionStep.Weight && x.EXECUTE_OPSTEP_SC != OrderOptionStep.Hands;
                });

                foreach (var shippingPro in shippingProcessList)
                {
                    var myShipProcList = tempList.FindAll(x => x.ORDER_ID == shippingPro.ORDER_ID);
                    if (myShipProcList != null)
                    {
                        shippingPro.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingPro.ORDER_ID, shippingPro.ORDER_OPERATION_FLOW, myShipProcList, "OT", true);
                        shippingPro.IS_ORDER_WEIGHT = "N";
                        shippingPro.IS_ORDER_REVIEW = "N";
                        shippingPro.IS_ORDER_HANDOVER = "N";
                    }
                }
            }

            //订单生成波次单后，拣货、分派工序自动置为完成
            int[] validSatatus = { 20, 70 };
            // Steps 20 and 70 are marked complete, with the current time as both begin and end and
            // the logged-in user as updater.
            foreach (var item in shipProcListlist.Where(n => validSatatus.Contains(n.EXECUTE_OPSTEP_SC)).ToList())
            {
                //这2个默认组波或配货的时候就是已完成了
                item.EXECUTE_B_DATE = DateTime.Now;
                item.EXECUTE_E_DATE = DateTime.Now;
                item.UPDATED_BY = LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                item.PROCESS_STATUS = ProcessStatus.Complete;
            }

            // Each order flow is rebuilt from its process list rows after the step updates above,
            // so it reflects the steps just completed.
            foreach (var shippingPro in shippingProcessList)
            {
                //起始工序
                shippingPro.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingPro.ORDER_ID, shippingPro.ORDER_OPERATION_FLOW, shipProcListlist.Where(n => n.ORDER_ID == shippingPro.ORDER_ID).ToList(), "OT", true);
            }
        }

        /// <summary>
        /// 保存波次数据
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public wave SaveWaveDatas(string waveId, wave_log waveLog)
        {
            // Builds the wave header from the template and the waved orders, one detail per order
            // and one status row per kept status code, then inserts and commits them. Any failure
            // is rethrown as a BusinessException that carries the message text plus the full
            // exception text.
            wave wave = new wave();
            // Counts as non-standard only for runs that are not B2B/B2C and whose template type is
            // listed in the setting; for example, setting "A,B" with WAVE_TYPE "B" gives true and
            // WAVE_UDF6 "Y".
            var isNonstandardExec = !Options.IsB2BOrB2CExec && IsNonstandardExec(waveTemplate);
            var whId = _whModel.WH_GID;
            var waveDetails = new List<wave_detail>();
            var waveStatusList = new List<wave_status>();
            try
            {
                wave.WAVE_ID = waveId;
                wave.ORDER_COUNT = this._successOrders.Count;
                // The wave owner is taken from the first waved order.
                wave.OWNER_ID = this._successOrders.FirstOrDefault().OWNER_ID;

                // Quantity totals are plain sums over the waved orders; for example, allocated
                // quantities 5 and 3 give 8.
                wave.TOTAL_ALLOCATED_QTY = this._successOrders.Sum(s => s.TOTAL_ALLOCATED_QTY);
                wave.TOTAL_ORDER_QTY = this._successOrders.Sum(s => s.TOTAL_ORDER_QTY);
                wave.TOTAL_PICKED_QTY = this._successOrders.Sum(s => s.TOTAL_PICKED_QTY);
                wave.TOTAL_REVIEWED_QTY = this._successOrders.Sum(s => s.TOTAL_REVIEWED_QTY);
                wave.TOTAL_SHIPPED_QTY = this._successOrders.Sum(s => s.TOTAL_SHIPPED_QTY);
                wave.WAVE_OPERATION_MODE = waveTemplate.WAVE_OPERATION_MODE;
                wave.WAVE_STATUS_SC = OrderStatus.Allocated.ToString();
                wave.WAVE_TEMPLATE_ID = waveTemplate.WAVE_TEMPLATE_ID;
                wave.WAVE_TEMPLATE_NAME = waveTemplate.WAVE_TEMPLATE_NAME;
                wave.WAVE_TYPE = waveTemplate.WAVE_TYPE;
                wave.WH_ID = whId;
                wave.IS_ALLOCATE_WAYBILL = waveTemplate.IS_ALLOCATE_WAYBILL;
                wave.IS_PRINT_ORDERDETAIL = waveTemplate.IS_PRINT_ORDERDETAIL;
                wave.IS_PRINT_ORDERINVOICE = waveTemplate.IS_PRINT_ORDERINVOICE;
                wave.IS_PRINT_WAYBILL = waveTemplate.IS_PRINT_WAYBILL;
                wave.WAVE_IDENTITY = waveLog == null ? "" : waveLog.WAVE_IDENTITY;
                wave.WAVE_STOCKUP_MODE = waveTemplate.WAVE_STOCKUP_MODE;
                wave.ROLL_CONTAINER_BINDING_STATUS = 10;
                wave.CARRIER_ID = waveTemplate.CARRIER_ID;
                wave.CARRIER_NAME = waveTemplate.CARRIER_NAME;
                wave.PRINT_POINT_ID = waveTemplate.PRINT_POINT_ID;
                wave.PRINT_POINT_NAME = waveTemplate.PRINT_POINT_NAME;
                wave.WAVE_UDF6 = isNonstandardExec ? "Y" : string.Empty;
                var successOrderIds = this._successOrders.Select(n => n.SHIPPING_ORDER_ID).ToArray();
                FillLikuFlag(wave, successOrderIds.ToList());
                // Each count is written only when the named query returns a non-empty string;
                // decimal.Parse throws on text it cannot read, and the catch below wraps that
                // exception.
                var skuCount = CommonMethod.GetSqlValueByName(this._unitofWork.DataContext, "SKU_COUNT", successOrderIds);
                if (!string.IsNullOrEmpty(skuCount))
                {
                    wave.SKU_COUNT = decimal.Parse(skuCount);
                }
                var totalCaseCount = CommonMethod.GetSqlValueByName(this._unitofWork.DataContext, "TOTAL_CASE_COUNT", successOrderIds);
                if (!string.IsNullOrEmpty(totalCaseCount))
                {
                    wave.TOTAL_CASE_COUNT = decimal.Parse(totalCaseCount);
                }
                var totalLpnCount = CommonMethod.GetSqlValueByName(this._unitofWork.DataContext, "TOTAL_LPN_COUNT", successOrderIds);
                if (!string.IsNullOrEmpty(totalLpnCount))
                {
                    wave.TOTAL_LPN_COUNT = decimal.Parse(totalLpnCount);
                }
                CommonMethod.AutoFillModelData(wave, this._unity);
                // Detail lines are numbered from 1 in the order of _successOrders, so three orders
                // get 1, 2 and 3.
                int lineId = 1;
                foreach (var o in this._successOrders)
                {
                    var waveDetail = new wave_detail();
                    waveDetail.WH_ID = whId;
                    waveDetail.WAVE_ID = wave.WAVE_ID;
                    waveDetail.SHIPPING_ORDER_ID = o.SHIPPING_ORDER_ID;
                    waveDetail.LINE_ID = lineId++;
                    CommonMethod.AutoFillModelData(waveDetail, this._unity);
                    waveDetails.Add(waveDetail);
                }

                // Only status codes in the set below become wave status rows, and the dictionary
                // values fill STATUS_NAME.
                foreach (var kv in CommonMethod.GetSysCodeDictonary("OrderStatus", this._unity))
                {
                    var sysStatus = new string[]{
                        "10",
                        "20",
                        "30",
                        "40",
                        "50",
                        "60"
                    };

                    //大促波次不需要包装状态
                    if (wave.WAVE_TYPE == "LargeSales")
                    {
                        // Large-sales waves keep 10, 20, 30 and 60 and leave out 40 and 50.
                        sysStatus = new string[]{
                        "10",
                        "20",
                        "30",
                        "60"
                    };
                    }
                    if (sysStatus.Contains(kv.Key))
                    {
                        var wavestatus = new wave_status();
                        wavestatus.GUID = Guid.NewGuid().ToString("N");
                        // The code string gives both sequence and status, so "30" yields SEQ_NO 30
                        // and STATUS 30; only the listed numeric codes reach this point.
                        wavestatus.SEQ_NO = Convert.ToDecimal(kv.Key);
                        wavestatus.STATUS = int.Parse(kv.Key);
                        wavestatus.STATUS_NAME = kv.Value;
                        wavestatus.WAVE_ID = wave.WAVE_ID;
                        wavestatus.WH_ID = whId;
                        // Codes 10 and 20 are recorded as already done at creation, by the
                        // logged-in user.
                        if (kv.Key == "10" || kv.Key == "20")
                        {
                            wavestatus.EXECUTE_BY = LoginUser.UserID;
                            wavestatus.EXECUTE_B_DATE = DateTime.Now;
                            wavestatus.EXECUTE_E_DATE = DateTime.Now;
                        }
                        CommonMethod.AutoFillModelData(wavestatus, this._unity);
                        waveStatusList.Add(wavestatus);
                    }
                }

                _repo.Insert(wave);

                // Empty lists skip BatchInsert.
                if (waveDetails.Count > 0)
                {
                    _repo.BatchInsert(waveDetails.ToArray());
                }
                if (waveStatusList.Count > 0)
                {
                    _repo.BatchInsert(waveStatusList.ToArray());
                }

                _unitofWork.Commit(true);  //插入数据到表中
            }
            catch (Exception ex)
            {
                throw new BusinessException(C.R("Outbound_000283") + ex?.ToString());
            }
            return wave;
        }
        /// <summary>
        /// To take effect it must be called before CreateWave, because CheckWaveTemplate and
        /// SaveWaveDatas read Options.
        /// </summary>
        public void SetOptions(WaveTemplateOptions options)
        {
            this._options = options;
        }

        /// <summary>
        /// 波次生成参数
        /// </summary>
        private WaveTemplateOptions Options
        {
            get
            {
                if (this._options == null)
                {
                    this._options = new WaveTemplateOptions();
                }

                return this._options;
            }
        }

        private Dictionary<v_shipping_detail_list, decimal> _dicSkuVinvenrory;

        /// <summary>
        /// Appends one line per failed order that lists the shortage of each failed detail line. It
        /// also adds each order id to checkErrorOrderIds once, so the header counts it. Lines with
        /// a kit header in LOT_ATTR01 are reported as kit shortages and the rest as item shortages.
        /// </summary>
        private void BuildCreateWaveInfoNew(List<v_shipping_list> orders, List<v_shipping_detail_list> details,
            List<SyncResult> allocatedResult)
        {
            var orderUsedId = string.Empty;
            var sieshOwnerId = "SIESH";

            // For owner SIESH, an item id can be shown as the B_UDF1 value of its matching
            // sku_barcode row instead of the raw SKU id.
            var skuIds = details.Where(n => n.SKU_OWNER_ID == sieshOwnerId).Select(n => n.SKU_ID).Distinct().ToList();
            var sbarcode = _repo.GetByQuery<sku_barcode>(n => skuIds.Contains(n.SKU_ID) && n.OWNER_ID == sieshOwnerId, true, false);
            // Kit BOM ids join the SKU owner and the kit header with "_"; for example, owner X and
            // header K1 give "X_K1". Only lines whose LOT_ATTR02 is "ok" take part.
            var bomIds = details.Where(n => !string.IsNullOrEmpty(n.LOT_ATTR01) && n.LOT_ATTR02 == "ok").Select(n => n.SKU_OWNER_ID + "_" + n.LOT_ATTR01).Distinct().ToList();
            var bom = _repo.GetByQuery<bom_detail>(n => bomIds.Contains(n.BOM_ID), true, false);

            string skuId = string.Empty;
            string bomId = string.Empty;

            foreach (var order in orders)
            {
                orderUsedId = string.IsNullOrEmpty(order.EXTERNAL_ORDER_ID) ? order.SHIPPING_ORDER_ID : order.EXTERNAL_ORDER_ID;

                if (!checkErrorOrderIds.Contains(order.SHIPPING_ORDER_ID))
                {
                    checkErrorOrderIds.Add(order.SHIPPING_ORDER_ID);
                }

                sb.Append("订单" + orderUsedId + "内");
                // Only failed results that name a line are used, and their line ids are parsed as
                // decimals to match LINE_ID.
                var itemList = allocatedResult.Where(n => n.DATA_ID == order.SHIPPING_ORDER_ID && n.IS_OK == "N"
                && !string.IsNullOrEmpty(n.DATA_LINE_ID)).ToList();
                var lineIds = itemList.Select(n => Convert.ToDecimal(n.DATA_LINE_ID)).Distinct().ToList();
                var details2 = details.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID
                && lineIds.Contains(n.LINE_ID) && !string.IsNullOrEmpty(n.LOT_ATTR01)).ToList();
                var details3 = details.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID
                && lineIds.Contains(n.LINE_ID) && string.IsNullOrEmpty(n.LOT_ATTR01)).ToList();

                //缺套装大货
                foreach (var detail in details2)
                {
                    bomId = detail.OWNER_ID + "_" + detail.LOT_ATTR01;
                    var bomD = bom.FirstOrDefault(n => n.BOM_ID == bomId && n.COMPONENT_SKU_ID == detail.SKU_ID);

                    if (bomD != null)
                    {
                        //更换 转为基础货品
                        if (order.SKU_OWNER_ID == sieshOwnerId)
                        {
                            var sb = sbarcode.FirstOrDefault(n => n.OWNER_ID == sieshOwnerId && n.SKU_ID == detail.LOT_ATTR01);
                            if (sb != null && !string.IsNullOrEmpty(sb.B_UDF1))
                            {
                                skuId = sb.B_UDF1;
                            }
                        }

                        var excessQty = itemList.First(n => Convert.ToDecimal(n.DATA_LINE_ID)
                        == detail.LINE_ID)?.ExcessQty;
                        // The kit shortage is the line's ExcessQty combined with the BOM quantity
                        // through GetDecDivide and printed with no decimals.
                        sb.Append("套装头" + detail.LOT_ATTR01 + "子件" + detail.SKU_ID + "缺" + CommonMethod.GetDecDivide(excessQty, bomD.BOM_QTY).ToString("F0"));
                    }
                    else
                    {
                        // When no BOM row matches this kit header and component, the line is
                        // reported as a setup error.
                        sb.Append("套装头" + detail.LOT_ATTR01 + ",设置有误");
                    }
                    sb.Append(",");
                }

                foreach (var detail in details3)
                {
                    skuId = detail.SKU_ID;

                    //更换 转为基础货品
                    if (order.SKU_OWNER_ID == sieshOwnerId)
                    {
                        var sb = sbarcode.FirstOrDefault(n => n.OWNER_ID ==
                        sieshOwnerId && n.SKU_ID == skuId);
                        if (sb != null && !string.IsNullOrEmpty(sb.B_UDF1))
                        {
                            skuId = sb.B_UDF1;
                        }
                    }
                    // A missing ExcessQty prints as 0.
                    var excessQty = itemList.First(n => Convert.ToDecimal(n.DATA_LINE_ID) == detail.LINE_ID)?.ExcessQty;

                    sb.Append("货品" + skuId + "缺" + excessQty.GetValueOrDefault().ToString("F0"));
                    sb.Append(",");
                }
                // Drops the comma after the last line entry before the order is closed with ";".
                sb.Remove(sb.Length - 1, 1);
                sb.Append(";");
                sb.Append(newLine);
            }
        }

        /// <summary>
        /// Inserts the summary at position 0, so it comes before the per-order messages already in
        /// sb. With 3 waved orders and 2 failures it reads success 3, then the wave id, a newline
        /// and failure 2.
        /// </summary>
        private void BuildCreateWaveInfoHeard(string waveId)
        {
            var errormsg = string.Empty;
            if (this.checkErrorOrderIds?.Count > 0)
            {
                errormsg = string.Format("组波失败:{0}单{1}", this.checkErrorOrderIds?.Count, newLine);
            }
            sb.Insert(0, string.Format("组波成功:{0}单,波次单号{1}{2}{3}", this._successOrders.Count, waveId, newLine, errormsg));
        }
        /// <summary>
        /// Groups the check failures by order id and writes one line per order, joining that
        /// order's messages with commas.
        /// </summary>
        private void BuildCreateWaveInfo()
        {
            if (this.checkResult.Any())
            {
                var checkError = this.checkResult.GroupBy(n => n.DATA_ID);
                foreach (IGrouping<string, SyncResult> item in checkError)
                {
                    this.sb.Append("订单" + item.Key + " " + string.Join(",", item.Select(n => n.ERROR_MSG)) + ";" + newLine);
                }
            }
        }

        /// <summary>
        /// Returns the report built since the last SetParam call.
        /// </summary>
        public string GetWaveExecPorcessInfo()
        {
            return sb.ToString();
        }

        /// <summary>
        /// The orders saved into the wave; the list is empty when nothing was waved.
        /// </summary>
        public List<shipping_order> GetProcessSuccessOrder()
        {
            return this._successOrders;
        }
        /// <summary>
        /// 是否非标执行
        /// </summary>
        /// <param name="waveTemplate"></param>
        /// <returns></returns>
        private bool IsNonstandardExec(wave_template waveTemplate)
        {
            // The setting holds a comma-separated list of wave types that count as non-standard.
            var settingType = CacheSysSetting.GetSettingValue(this._unity, "SYS-Sony-10006", null);
            return IsNonstandardExec(settingType, waveTemplate);
        }

        private bool IsNonstandardExec(string waveTemplateTypes, wave_template waveTemplate)
        {
            // An empty or missing setting means no template type is non-standard; matching is
            // exact, so " B" with a leading space does not match "B".
            return !string.IsNullOrEmpty(waveTemplateTypes) && waveTemplateTypes.Split(',').Contains(waveTemplate.WAVE_TYPE);
        }
        private List<shipping_order> _successOrders;
    }
}
