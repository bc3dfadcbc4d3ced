/*
 * Provides warehouse operations: receiving purchase orders by LPN, owner lookups, choosing
 * return-area or general locations by free LPN capacity, a list of outstanding shipping orders,
 * and setting the route on a shipping order's transport record. The constructor resolves every
 * dependency once from the work context. The methods share `_repo` for reads and writes and
 * `_unitofWork` for commits. `ReceivingForLpn` locks each order's receipt lines, opens a database
 * transaction on the unit of work's context, runs the receiving processor and then the putaway
 * processor, and commits or rolls back one order at a time. `CheckReturnLoc` reuses
 * `SearchReturnReceiptLoc` to pick a replacement location when the requested one is full.
 */
using Dapper;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonLib.DI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UtilsEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound_Outbound.Edit;
using SCM.WMS7.DTO.Inbound_Outbound.Query;
using SCM.WMS7.DTO.Inventory.Edit;
using SCM.WMS7.DTO.Inventory.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RoleManage.Query;
using SCM.WMS7.DTO.Customization.Dorletix;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;


using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Cycle;
using SCM.WMS7.Service.Help.export;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Pick;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        /// <summary>
        /// Work context that is kept after construction. It resolves the receiving and putaway
        /// processors on each call, supplies the warehouse id for locks, and supplies the user
        /// authority conditions for owner queries.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// 仓储容器
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Exposes the same EF unit of work that this service commits through, so callers work
        /// against the same context.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork { get { return _unitofWork; } }

        /// <summary>
        /// EF工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// 当前用户所属库房
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;

        /// <summary>
        /// Wrapper resolved from the same work context and exposed read-only through
        /// `UnitOfWorkWrap`.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap;
        private IWmsWorkContext CurrentUnity => _unity;

        /// <summary>
        /// Takes the work context and the repository, unit of work, warehouse and services the fields hold from it (nothing set them).
        /// </summary>
        public DorletixService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Each dependency is resolved once here and held for the lifetime of the instance.
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _baseInfoService = unity.Resolve<BaseInfoService>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _baseDataEx = unity.Resolve<IBaseDataServiceEx>();
            _skuPackService = unity.Resolve<ISkuPackService>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// 基础信息服务
        /// </summary>
        private BaseInfoService _baseInfoService;

        /// <summary>
        /// 存储服务
        /// </summary>
        private InboundFunction _inboundFunction;

        /// <summary>
        /// 出库单服务先
        /// </summary>
        private OutboundInfoService _outboundInfoService;

        /// <summary>
        /// 库存服务
        /// </summary>
        private InvInfoService _invInfoService;

        /// <summary>
        /// 基础信息服务扩展
        /// </summary>
        private IBaseDataServiceEx _baseDataEx;

        /// <summary>
        /// cache
        /// </summary>
        private readonly Quantum.FrameWorkCore.Cache.Interface.ICache cache;

        private ISkuPackService _skuPackService;

        private CacheOwnerInfo cacheOwnerInfo;

        /// <summary>
        /// 货主ID
        /// </summary>
        private string defaultOwnerId;

        private List<vinventory> invs;


        private Dictionary<InvOtransferDetailEditDTO, string> importDataIds;

        /// <summary>
        /// 最后修改承运商
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public string ModifyShippingTransport(string shippingOrderId, string lineId)
        {
            // Looks up the transport record by primary key using the shipping order id. When no
            // record exists, a BusinessException is thrown instead of returning a value.
            var data = _repo.GetByID<shipping_transport>(shippingOrderId);
            if (data == null)
            {
                throw new BusinessException(C.R("未找到出库单运输信息!"));
            }
            else
            {
                // Overwrites the route with the given line id and sets UPDATED_BY to an empty
                // string, not to a user.
                data.ROUTE = lineId;
                data.UPDATED_BY = "";
                data.UPDATED_DATE = DateTime.Now;
                _repo.Update(data);
                // Commits immediately. The empty string returned afterwards carries no data;
                // success is signalled by the absence of an exception.
                _unitofWork.Commit(true);
            }
            return string.Empty;
        }


        /// <summary>
        /// 采购订单有LPN的收货
        /// </summary>
        /// <param name="ReceivingImports"></param>
        /// <returns></returns>

        public List<SyncResult> ReceivingForLpn(List<ReceivingImportEditDTO> ReceivingImports)
        {

            #region 初始化参数

            // Collects errors at order level (DATA_LINE_ID empty) and at LPN level. An empty list
            // on return means every grouped order was received.
            List<SyncResult> mResult = new List<SyncResult>();

            //按订单分类
            var orderitems = ReceivingImports.GroupBy(x => x.EXTERNAL_ID).ToDictionary(x => x.Key, y => y.ToList());



            // Only lines in New or PartReceived status can be received. Lines that are already
            // fully received drop out of ItemDatas, so importing the same rows again reports them
            // as unmatched.
            List<int> receiptStatus = new List<int>() //订单状态
            {
                ReceiptStatus.New,
                ReceiptStatus.PartReceived
            }; 

            var ExOrderids = orderitems.Select(x => x.Key).ToList();

            // Receipts are matched on the external receipt id with no status filter; status is
            // checked at line level below.
            var orders = _repo.GetByQuery<receipt>(x => ExOrderids.Contains(x.EXTERNAL_RECEIPT_ID)).ToList();


            var Orderids = orders.Select(x => x.RECEIPT_ID).ToList(); //需要收货的订单



            // Loads eligible lines for all orders in one query; the loop then splits them per
            // order in memory by EXTERNAL_RECEIPT_ID.
            var ItemDatas = _repo.GetByQuery<receipt_detail>(x => Orderids.Contains(x.RECEIPT_ID) && receiptStatus.Contains(x.RECEIPT_STATUS_SC));

            #endregion

            #region 遍历订单并收货
            foreach (var oitem in orderitems)
            {

                // Duplicate import rows for the same LPN collapse into one entry.
                List<string> lpnids = oitem.Value.Select(x => x.LPN_ID).Distinct().ToList();


                var details = ItemDatas.Where(x => x.EXTERNAL_RECEIPT_ID == oitem.Key).ToList(); //订单明细


                #region 先数据校验

                if (details == null || !details.Any())
                {
                    mResult.Add(new SyncResult { DATA_ID = oitem.Key, DATA_LINE_ID = "", ERROR_MSG = "未匹配到符合状态的订单明细" });
                    continue;
                }
                else
                {
                    int errCount = mResult.Count;
                    foreach (var lpnitem in lpnids)
                    {
                        // Each imported LPN must match at least one eligible line. For example,
                        // LPNs A and B with eligible lines only for A add one error for B, and the
                        // whole order is then skipped.
                        if (details.FirstOrDefault(x => x.LPN_ID == lpnitem) == null)
                        {
                            mResult.Add(new SyncResult { DATA_ID = oitem.Key, DATA_LINE_ID = lpnitem, ERROR_MSG = "未匹配到符合状态的订单明细" });
                        }
                    }
                    // mResult is shared across all orders, so only entries added for the current
                    // order's LPN checks stop receiving for this order.
                    if (mResult.Count == errCount)//数据校验没问题进行收货
                    { 
                        // The receipt id of the first matched line becomes the order id passed to
                        // both processors for this group.
                        var orderid = details.FirstOrDefault().RECEIPT_ID;
                        // Narrows the order to lines whose LPN was imported, so other eligible
                        // lines of the same order stay unreceived.
                        details = details.Where(x => lpnids.Contains(x.LPN_ID)).ToList(); //筛选收获明细

                        // Builds the processing rows from the filtered lines. Their RECEIPT_ID and
                        // RECEIPT_LINE_ID values define the lock scope, and the rows feed the
                        // receiving processor.
                        var data = GenerateRDH(details);

                        // One lock action per receipt id, listing its line ids, so only those
                        // lines are locked.
                        var actions = data.GroupBy(x => x.RECEIPT_ID).Select(x => new OrderDetailAction { OrderId = x.Key, LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList() }).ToList();

                        //锁单
                        using (FunctionStatusProxyService.QuantumLockManagerProxy lockmanager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving",  actions))
                        {
                            lockmanager.SetWhId(CommonMethod.GetWhGid(_unity));
                            // The lock is scoped to the current warehouse and held until the using
                            // block disposes it, so it spans the transaction as well as commit or
                            // rollback.
                            lockmanager.Lock();
                            //处理数据
                            var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);//启动事务
                            var putawayprocess = _unity.Resolve<PutawayProcessor>();//上架
                            var receipt = _unity.Resolve<ReceivingProcessor>();//收货
                            try
                            {
                                receipt.SetIsAutoCommit(true);
                                receipt.SetProcessData(data);//设置参数
                                // Receiving must run first: `CreatePutaway` consumes
                                // `receipt.Data`, which the receiving step fills in.
                                receipt.Exceute(orderid);//执行收货生成上架任务
                                putawayprocess.SetProcessData(orderid, false);//上架初始化
                                putawayprocess.CreatePutaway(receipt.Data);
                                // The unit of work commit saves pending changes inside the
                                // transaction; nothing is durable until `dbTransaction.Commit`.
                                _unitofWork.Commit(true);
                                dbTransaction.Commit(); //提交事务
                            }
                            catch (Exception ex)
                            {
                                // The serialized exception becomes the order-level error message,
                                // with an empty line id.
                                mResult.Add(new SyncResult { DATA_ID = oitem.Key, DATA_LINE_ID = "", ERROR_MSG = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false) });//失败原因
                                try
                                {
                                    // Reset discards tracked entities so the failed order's
                                    // changes are not saved with the next order's commit. A
                                    // failure during cleanup is only logged.
                                    _unitofWork.Reset();
                                    dbTransaction.Rollback();//回滚事务
                                }
                                catch (Exception ex2)
                                {
                                    LogEx.LogDebug(ex2.Message);
                                }
                                // Moves on to the next order. The finally block still disposes the
                                // transaction before the lock is released.
                                continue; //回滚并推进下一个订单
                            }
                            finally
                            {
                                dbTransaction?.Dispose();
                            }
                        }
                                          
                    }
                }
                #endregion 
            }
            #endregion

            return mResult;
        }
        #region 货主信息
        /// <summary>
        /// 获取货主列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<OwnerQueryDTO> GetOwnerModeListByPage(SearchParameters searchParameters)
        {
            // Mutates the caller's SearchParameters by appending the user's owner authority
            // conditions and an IS_ACTIVE = Y filter.
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));//添加用户权限信息过滤 
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = nameof(VWMS_OWNER.IS_ACTIVE), Method = QueryMethod.EqualTo, Value = "Y" });
            return _baseDataEx.GetQueryModeList<owner, OwnerQueryDTO>(searchParameters, string.Empty, null, "PC");
        }

        /// <summary>
        /// 获取货主列表
        /// </summary>
        /// <param name="queryText"></param>
        /// <returns></returns>
        public List<OwnerQueryDTO> GetOwnerModeList(string queryText)
        {
            SearchParameters searchParameters = new SearchParameters();
            // A page size of 9999 returns all matching owners in one page for typical data.
            // Routing through `GetOwnerModeListByPage` applies the same authority and active
            // filters.
            searchParameters.PageInfo.PageSize = 9999;
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = nameof(VWMS_OWNER.OWNER_NAME), Method = QueryMethod.Contains, Value = queryText });
            return GetOwnerModeListByPage(searchParameters);
        }
        #endregion

        #region 库存管理  
        /// <summary>
        ///  搜索返回仓位信息
        /// </summary>
        public List<SuggestLocQueryDTO> SearchReturnReceiptLoc(bool loctype)
        {
            var Loc = new List<location>();
            // True selects active return locations regardless of STATUS. False selects active
            // non-return locations whose STATUS is OK.
            if (loctype)
            {
                Loc = _repo.GetByQuery<location>(x => x.LOC_USAGE_SC == "ReturnLoc" && x.IS_ACTIVE == "Y");
            }
            else
            {
                Loc = _repo.GetByQuery<location>(x => x.LOC_USAGE_SC != "ReturnLoc" && x.STATUS == "OK" && x.IS_ACTIVE == "Y");
            }
            // Ordering by PK_LOGICAL_LOC makes `CheckReturnLoc`'s fallback the first location in
            // that order that still has space.
            Loc = Loc.OrderBy(x => x.PK_LOGICAL_LOC).ToList();


            var locs = Loc.Select(x => x.LOC).ToList();



            // Fetches inventory for every candidate location in one query. Each inventory row
            // counts as one unit against MAX_LPN_QTY.
            var Inv = _repo.GetByQuery<vinventory>(x => locs.Contains(x.LOC), true, true);

            var Aspects = new List<SuggestLocQueryDTO>();

            foreach (var item in Loc)
            {
                var nowInv = Inv.FindAll(x => x.LOC == item.LOC);

                var Aspect = new SuggestLocQueryDTO()
                {
                    LOC = item.LOC,
                    PK_LOGICAL_LOC = item.PK_LOGICAL_LOC
                };
                Aspect.STATUS = nowInv.Count() == 0 ? "空" : "非空";
                // Remaining capacity is clamped at zero. For example, MAX_LPN_QTY 5 with 7 rows
                // gives 0, and with 3 rows gives 2.
                Aspect.MAXLPNQTY = (item.MAX_LPN_QTY - nowInv.Count()) < 0 ? 0 : (item.MAX_LPN_QTY - nowInv.Count());
                Aspect.CURRENTQTY = nowInv.Count();
                Aspects.Add(Aspect);
            }

            return Aspects;
        }

        /// <summary>
        /// 检查退货区库位
        /// </summary>
        public string CheckReturnLoc(string loc, bool isRenLoc)
        {
            // Counts inventory rows in the requested location. The location must exist and be
            // active, otherwise a BusinessException is thrown.
            var Inv = _repo.GetByQuery<vinventory>(x => x.LOC == loc, true, true);

            var nowLoc = _repo.Get<location>(x => x.IS_ACTIVE == "Y" && x.LOC == loc, false);

            if (nowLoc == null)
            {
                throw new BusinessException("货位不存在货已失效");
            }

            // A location is full when its row count reaches MAX_LPN_QTY; for example, 2 rows with
            // a maximum of 2 is full. It is then replaced by the first location of the same kind
            // with capacity above zero, or null when none has space.
            if (Inv.Count() >= nowLoc.MAX_LPN_QTY)
            {
                var nowloc = SearchReturnReceiptLoc(isRenLoc).Where(w => w.MAXLPNQTY > 0).FirstOrDefault();
                return nowloc?.LOC;
            }

            // The requested location still has space, so it is returned unchanged.
            return loc;
        }

        #endregion

        /// <summary>
        /// 获取订单状态
        /// </summary>
        /// <returns></returns>
        public List<object> GetShippingOrderInfo()
        {
            List<object> Datas = new List<object>();

            var reper = _unity.Resolve<CrudRepository<v_shipping_list>>();

            DateTime nt = DateTime.Now;
            // Truncates to today's midnight; nextdt is midnight tomorrow, the cut-off between the
            // two result sets.
            nt = nt.Date;

            var nextdt = nt.AddDays(1); //超过一天的需急去处理的


            var NotShippingStatus = new List<int>()
            {
                //未出库状态
                OrderStatus.New,OrderStatus.PartAllocated,OrderStatus.Allocated,OrderStatus.PartPicked,
                OrderStatus.Picked,OrderStatus.PartReviewed,OrderStatus.Reviewed,OrderStatus.PartWeighted,
                OrderStatus.Weighted,OrderStatus.PartHands,OrderStatus.Hands,OrderStatus.PartOrderLoading,
                OrderStatus.OrderLoading,OrderStatus.PartShipped
            };

            // First set: orders that are not yet fully shipped, including New, whose requested
            // ship date is before tomorrow, meaning due today or overdue.
            foreach (var item in reper.GetByQuery(x => NotShippingStatus.Contains(x.ORDER_STATUS_SC) && x.REQUEST_SHIP_DATE != null && x.REQUEST_SHIP_DATE < nextdt))
            {
                Datas.Add(new
                {
                    #region 单据信息
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,              // 出库单ID
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,              // 客户订单ID
                    STATUSID = StatusName(item.ORDER_STATUS_SC),
                    CUSTOMER_ID = item.CUSTOMER_ID,                          // 客户(店铺)ID
                    CUSTOMER_NAME = item.CUSTOMER_NAME,                      // 客户(店铺)名称
                    CUSTOMER_STATE = item.CUSTOMER_STATE,                    // 客户(店铺)省级
                    CUSTOMER_CITY = item.CUSTOMER_CITY,                      // 客户(店铺)城市
                    CUSTOMER_COUNTY = item.CUSTOMER_COUNTY,                  // 客户(店铺)区县
                    CUSTOMER_ADDRESS = item.CUSTOMER_ADDRESS,                // 客户(店铺)详细地址
                    CARRIERID = item.CARRIER_ID,                // 出库承运商
                    CARRIER_NAME = item.CARRIER_NAME,
                    TRANSPORT_MODE_ID = item.TRANSPORT_MODE_ID,                        // 运输途径
                    REQUEST_SHIP_DATE = item.REQUEST_SHIP_DATE                      // 要求出货时间
                    #endregion
                });
            }

            // Second set: the same statuses minus New, due tomorrow or later. New orders with
            // later dates are left out, and the two date ranges never overlap.
            var ShippingStatus = NotShippingStatus.Where(w => w != OrderStatus.New).ToList();

            foreach (var item in reper.GetByQuery(x => ShippingStatus.Contains(x.ORDER_STATUS_SC) && x.REQUEST_SHIP_DATE != null && x.REQUEST_SHIP_DATE >= nextdt))
            {
                Datas.Add(new
                {
                    #region 出库单单据信息
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,              // 出库单ID
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID,              // 客户订单ID
                    STATUSID = StatusName(item.ORDER_STATUS_SC),
                    CUSTOMER_ID = item.CUSTOMER_ID,                          // 客户(店铺)ID
                    CUSTOMER_NAME = item.CUSTOMER_NAME,                      // 客户(店铺)名称
                    CUSTOMER_STATE = item.CUSTOMER_STATE,                    // 客户(店铺)省级
                    CUSTOMER_CITY = item.CUSTOMER_CITY,                      // 客户(店铺)城市
                    CUSTOMER_COUNTY = item.CUSTOMER_COUNTY,                  // 客户(店铺)区县
                    CUSTOMER_ADDRESS = item.CUSTOMER_ADDRESS,                // 客户(店铺)详细地址
                    CARRIERID = item.CARRIER_ID,                // 出库承运商
                    CARRIER_NAME = item.CARRIER_NAME,
                    TRANSPORT_MODE_ID = item.TRANSPORT_MODE_ID,                        // 运输途径
                    REQUEST_SHIP_DATE = item.REQUEST_SHIP_DATE                      // 要求出货时间
                    #endregion
                });
            }

            // Sorts by the mapped status code and then by latest requested ship date. In-progress
            // orders (10) come before New (20), and PartShipped (30) comes last. The cast to
            // dynamic is needed because the rows are anonymous types.
            return Datas.OrderBy(x => ((dynamic)x).STATUSID).ThenByDescending(x => ((dynamic)x).REQUEST_SHIP_DATE).ToList();
        }


        /// <summary>
        /// 状态码转换
        /// </summary>
        /// <param name="Status"></param>
        /// <returns></returns>
        private int StatusName(int Status)
        {
            // Maps order statuses to sort keys: New gives 20, PartShipped or Shipped gives 30, and
            // every other status gives 10.
            int Statu = 0;
            if (Status == OrderStatus.New)
            {
                Statu = 20;
            }
            else if (Status == OrderStatus.PartShipped || Status == OrderStatus.Shipped)
            {
                Statu = 30;
            }
            else
            {
                Statu = 10;
            }
            return Statu;
        }

    }

}
