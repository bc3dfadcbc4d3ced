/*
 * Serves a customs-declaration workflow on outbound orders with order and container lookups, a
 * paged order-and-partner query, write-back of a converge location and vehicle number, and batch
 * splitting of partly stocked orders. Every method reads and writes through one repository and one
 * unit of work, both resolved from the injected work context in the constructor. Splitting is
 * stateful: SetProcessData loads the orders and their related rows into instance lists, CheckData
 * confirms that orders were found, and Execute then reads those lists. Execute splits each order
 * in its own database transaction and returns one SyncResult per order rather than stopping on the
 * first failure.
 */
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Tools;
using Quantum.ApplicationContext;
using Quantum.AutoMapper.Runtime;
using Quantum.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchEnums;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration.CRT.Processor;
using SCM.WMS7.Service.CustomsDeclaration.TELRATOR.Processor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Ship.Shipping;
using SCM.WMS7.Service.ShippingServices;
using SCM.WMS7.Service.Stockup;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Customization.Solnoren;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 扩展接口逻辑处理
    /// </summary>
    public partial class SolnoRenExpandService:BaseService,IAppService
    {
        /// <summary>
        /// Work context that the constructor and Execute use to resolve repositories, services and
        /// processors.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Shared repository that the queries and updates use; its changes are persisted through
        /// unitofWork.Commit.
        /// </summary>
        private CrudRepositoryBase repo;//常用方法(默认测试用)
        /// <summary>
        /// Unit of work for the same context as repo; UpdateShippingOrderInfo and Execute commit
        /// through it.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitofWork;
        private String loadId=null;
        /// <summary>
        /// 工作单元
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            // Exposes the same unit-of-work instance that the methods in this class commit, so
            // callers share its pending changes.
            get => unitofWork;
        }
        /// <summary>
        /// 获取当前登陆用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => Common.Utility.GetLoginUser();

        //查询 分页 查询条件实体
        PackingOptions options;
        /// <summary>
        /// Query model stored by SetCondition.
        /// </summary>
        QueryModel conditions;

        private ReceivingProcessor _receivingProc;
        private InboundCommonMethod _inboundCommond;
        private OutboundCommonMethod _commonMethod;
        private ShippingProcessor _shippingProcess;

        /// <summary>
        /// 设置查询参数
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public SolnoRenExpandService SetCondition(QueryModel search)
        {
            // Returns this so that the setter can be chained with further calls on the same
            // instance.
            this.conditions = search;
            return this;
        }
        /// <summary>
        /// 设置当前装车单LOADID
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        public SolnoRenExpandService SetCurrentLoadId(String loadId)
        {
            // Returns this for chaining, in the same way as SetCondition.
            this.loadId = loadId;
            return this;
        }

        /// <summary>
        /// 获取区域
        /// </summary>
        /// <param name="ShippingOrderId"></param>
        /// <returns></returns>
        public zone GetZone(String ShippingOrderId)
        {
            try
            {
                // Joins the order's stockup lines to their locations by LOC and then to the zones,
                // and keeps only the zone of the line with the lowest LINE_ID, so an order whose
                // lines span zones yields just one zone.
                string sql = "SELECT zone.* FROM `location` AS location JOIN `shipping_stockup_detail` AS shipping_stockup_detail\r\nON location.LOC=shipping_stockup_detail.LOC\r\nJOIN `zone` AS zone \r\nON location.ZONE_ID=zone.ZONE_ID\r\nWHERE shipping_stockup_detail.SHIPPING_ORDER_ID=@ShippingOrderId\r\nORDER BY shipping_stockup_detail.LINE_ID \r\nLIMIT 1";
                // FirstOrDefault gives null when the order has no stockup line with a matching
                // location.
                return repo.SqlQuery<zone>(sql, new { ShippingOrderId }).FirstOrDefault();
            }
            catch (Exception)
            {
                // Any query failure is turned into null, so callers can't tell a failed query from
                // an order without a zone.
                return null;
            }
        }

        /// <summary>
        /// 回写集聚区和定位码
        /// </summary>
        /// <param name="ShippingOrderId"></param>
        /// <param name="STORAGE_SPACE"></param>
        /// <returns></returns>
        public void UpdateShippingOrderInfo(String ShippingOrderId, String STORAGE_SPACE, String CONTAINER_ID)
        {
            // The order and its transport row are both read by the same id, so the transport key
            // is assumed to equal the shipping order id.
            shipping_order shippingOrder = repo.GetByID<shipping_order>(ShippingOrderId);
            shipping_transport shippingTransport = repo.GetByID<shipping_transport>(ShippingOrderId);
            shippingOrder.LOC_CONVERGE = STORAGE_SPACE;
            shippingOrder.WAYBILL_NO = "Y";
            shippingTransport.VEHICLE_NUMBER = CONTAINER_ID;
            repo.Update<shipping_order>(shippingOrder);
            repo.Update<shipping_transport>(shippingTransport);
            // Commits through the shared unit of work at once, so the two updates are saved
            // together as soon as the method returns.
            this.unitofWork.Commit(true);
        }


        /// <summary>
        /// 获取聚集区
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public location_converge GetLocationConverge(String id)
        {
            try
            {
                // Returns null rather than throwing when the lookup fails.
                return repo.GetByID<location_converge>(id);
            }catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取容器信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public container GetContainer(String id)
        {
            try
            {
                // Returns null rather than throwing when the lookup fails, in the same way as
                // GetLocationConverge.
                return repo.GetByID<container>(id);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取出库单
        /// </summary>
        /// <param name="wh"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public List<ShippingOrderAndShippingTradePartnerQueryDto> GetShippingOrderAndShippingTradePartnerQueryDtoList(WHConfigQueryDTO wh, GetShippingOrderListDTO input)
        {
            // Gets the order ids that the user's authorised areas allow for the given step; a null
            // result means no id filter is added.
            List<string> listid = Common.CommonMethod.ExecAddAuthAreaOrLocByOrderID("PK", wh, null, input.AreaidList, input.Execstep, null);
            // Each filter below is appended with AND, so the base query must end where an AND
            // condition can follow.
            string sql = VALVATRASql.GetShippingOrderAndTradePartnerSql;
            if(!string.IsNullOrEmpty(input.ZONE_ID))
            {
                sql += " AND location.zone_id=@ZONE_ID";
            }
            if(listid!=null)
            {
                // The whole id list is bound as one parameter for the IN clause.
                sql += " AND shipping_order.SHIPPING_ORDER_ID in @OrderIds";
            }
            // Offset for a one-based page: PageIndex 3 with PageSize 20 gives LIMIT 40,20;
            // PageIndex 0 would give -20 and is clamped to 0, so it returns the same rows as page
            // 1.
            int page = (input.PageIndex - 1) * input.PageSize;
            if (input.PageIndex == 0) page = 0;//防止出现负数
            // Only the two integers are put into the SQL text; the zone and the ids stay bound
            // parameters.
            sql += $" LIMIT {page},{input.PageSize}";
            return repo.SqlQuery<ShippingOrderAndShippingTradePartnerQueryDto>(sql, new { ZONE_ID = input.ZONE_ID, OrderIds = listid });
        }

        /// <summary>
        /// 拆单获取相关信息
        /// </summary>
        /// <param name="orderIds"></param>
        public void SetProcessData(List<string> orderIds)
        {
            // Clears the earlier load first, so that nothing from a previous batch is left behind
            // if one of the queries below throws.
            _orders = null;
            _orderDetails = null;
            _orderIds = orderIds;
            // Loads the headers, detail lines, process, trade partner, transport and udf rows of
            // every requested order in one query per table; Execute later matches these rows to
            // each order by id.
            _orders = repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            _orderDetails = repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            _orderProcess = repo.GetByIDs<shipping_process>(s => s.ORDER_ID, orderIds, false).ToList();
            _ordertradepartners = repo.GetByIDs<shipping_trade_partner>(s => s.SHIPPING_ORDER_ID, orderIds, false).ToList();
            _ordertransports = repo.GetByIDs<shipping_transport>(s => s.SHIPPING_ORDER_ID, orderIds, false).ToList();
            _orderudfs = repo.GetByIDs<shipping_udf>(s => s.SHIPPING_ORDER_ID, orderIds, false).ToList();
        }

        /// <summary>
        /// Batch state filled by SetProcessData and read by CheckData and Execute; it stays from
        /// one call until the next SetProcessData.
        /// </summary>
        List<string> _orderIds = null;
        List<shipping_order> _orders = null;

        List<shipping_order_detail> _orderDetails = null;

        List<shipping_trade_partner> _ordertradepartners = null;
        List<shipping_transport> _ordertransports = null;

        List<shipping_udf> _orderudfs = null;

        List<shipping_process> _orderProcess = null;
        /// <summary>
        /// 校验拆单订单是否存在
        /// </summary>
        public void CheckData()
        {
            // Throws when SetProcessData found no order at all; the message lists the requested
            // ids, or none if no ids were ever set.
            if (_orders == null || !_orders.Any())
            {
                throw new Exception($"IDS为:{String.Join(",", _orderIds ?? new List<string>())}的订单信息不存在,请检查");
            }
        }

        /// <summary>
        /// 2.2.4 出库单拆零操作 批量拆单
        /// </summary>
        public List<SyncResult> Execute()
        {
            // Runs through the orders loaded by SetProcessData, and each order gets its own
            // transaction, so one failing order is rolled back and reported without undoing orders
            // that were already split.
            unity.Resolve<BaseInfoService>();
            CrudRepository<shipping_detail_lot> _shippingDetailLotCrud = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            CrudRepository<shipping_detail_udf> _shippingDetailUdfCrud = unity.Resolve<CrudRepository<shipping_detail_udf>>();
            CrudRepository<shipping_order> _shippingOrderCrud = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> _shippingOrderDerailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            BaseDataServiceEx baseDataService = unity.Resolve<BaseDataServiceEx>();
            List<SyncResult> syncResults = new List<SyncResult>();
            OutboundInfoService outboundInfoService = unity.Resolve<OutboundInfoService>();
            foreach (shipping_order order in _orders)
            {
                using (IDbContextTransaction transaction = unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // The order must have a process row with IS_ORDER_STOCKUP equal to "Y", it
                        // must be partly stocked, and its status must be PartPicked, PartShipped
                        // or New; otherwise it gets an N result and the loop moves on.
                        shipping_process process = _orderProcess.FirstOrDefault(s => s.ORDER_ID.Equals(order.SHIPPING_ORDER_ID));
                        //把符合条件的订单从出库单中分离到新订单中
                        if (process == null ||  !process.IS_ORDER_STOCKUP.Equals("Y"))
                        {
                            syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = ("订单" + order.SHIPPING_ORDER_ID + "没有备货流程则不允许拆单").R() });
                            continue;
                        }
                        if (!order.STOCKUP_STATUS_SC.Equals(OrderStockupStatus.PartStockup))
                        {
                            syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = ("订单" + order.SHIPPING_ORDER_ID + "不是部分备货状态不允许拆单").R() });
                            continue;
                        }
                        if (!order.ORDER_STATUS_SC.Equals(OrderStatus.PartPicked))
                        {
                            if (!order.ORDER_STATUS_SC.Equals(OrderStatus.PartShipped))
                            {
                                if (!order.ORDER_STATUS_SC.Equals(OrderStatus.New))
                                {
                                    syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = ("订单" + order.SHIPPING_ORDER_ID + "不是部分拣货或者部分发货,不允许拆单").R() });
                                    continue;
                                }
                            }
                        }
                        //获得订单和详情
                        ShippingOrderEditDTO shippingOrderEditDTO = baseDataService.GetEditModel<shipping_order, ShippingOrderEditDTO>(new object[] { order.SHIPPING_ORDER_ID });
                        string splitOrderid = GetsplitNo(shippingOrderEditDTO);
                        //新订单赋值新单号
                        shippingOrderEditDTO.SHIPPING_ORDER_ID = splitOrderid;
                        shippingOrderEditDTO.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<ICollection<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(order.shipping_order_detail, shippingOrderEditDTO.ShippingOrderDetailList);
                        //原来单据保留
                        List<shipping_order_detail> orderDetails = order.shipping_order_detail.ToList();
                        // Lines still New or PartStockup move to the new order. Their stockup
                        // status goes back to New and their replenishment, picked and stockup
                        // quantities go to 0, so stock is prepared again under the new order.
                        var newOrderDetails = shippingOrderEditDTO.ShippingOrderDetailList.FindAll(d => d.STOCKUP_STATUS_SC == OrderStockupStatus.New.ToString() || d.STOCKUP_STATUS_SC == OrderStockupStatus.PartStockup.ToString());
                        newOrderDetails.ForEach(d => {
                            d.STOCKUP_STATUS_SC = OrderStockupStatus.New.ToString();
                            d.REPLENISHMENT_QTY = 0;
                            d.PICKED_QTY = 0;
                            d.STOCKUP_QTY = 0;
                        });
                        List<shipping_order_detail> shipping_order_details = new List<shipping_order_detail>();
                        // The original order keeps only the lines that have no match by order id
                        // and line id in the list of lines moved to the new order. The copied list holds the
                        // original order id at this point, and the new id is applied only to the
                        // header above.
                        orderDetails.ForEach(d => {
                            var testd = newOrderDetails.FirstOrDefault(new_d => new_d.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID && new_d.LINE_ID == d.LINE_ID);
                            if (testd == null)
                            {
                                shipping_order_details.Add(d);
                            }
                        });

                        //构造旧订单
                        order.shipping_order_detail = shipping_order_details;
                        // The original order keeps the lines that are already fully stocked, so it
                        // is marked as stocked.
                        order.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                        // When the original order carries SO_UDF6 "Y", the flag is cleared both on
                        // the cached udf row and on the order's navigation udf, and the udf row is
                        // then mapped onto the new order.
                        shipping_udf udf = _orderudfs.FirstOrDefault(s => s.SHIPPING_ORDER_ID.Equals(order.SHIPPING_ORDER_ID));
                        //修改原有订单的拼单标识
                        if (order.shipping_udf.SO_UDF6 == "Y")
                        {
                            udf.SO_UDF6 = "N";
                            order.shipping_udf.SO_UDF6 = "N";
                        }
                        _shippingOrderCrud.Update(order);
                        //组合新订单
                        shippingOrderEditDTO.ShippingOrderDetailList = newOrderDetails;
                        List<Object> lsOrderEditDTO = new List<object>();
                        // Copies the original trade partner, transport and udf values onto the new
                        // order, and then resets its dates, statuses, id and every total so that
                        // it is saved as a fresh new order.
                        WmsAutoMapper.Mapper.Map(_ordertradepartners.FirstOrDefault(d => d.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID), shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map(_ordertransports.FirstOrDefault(d => d.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID), shippingOrderEditDTO);
                        WmsAutoMapper.Mapper.Map(udf, shippingOrderEditDTO);
                        shippingOrderEditDTO.CREATED_DATE = DateTime.Now;
                        shippingOrderEditDTO.UPDATED_DATE = DateTime.Now;
                        shippingOrderEditDTO.STOCKUP_STATUS_SC = OrderStockupStatus.New.ToString();

                        shippingOrderEditDTO.ORDER_STATUS_SC = OrderStatus.New.ToString();
                        shippingOrderEditDTO.SHIPPING_ORDER_ID = splitOrderid;
                        shippingOrderEditDTO.TOTAL_ORIGINAL_QTY = 0;
                        shippingOrderEditDTO.TOTAL_ORDER_QTY = 0;
                        shippingOrderEditDTO.TOTAL_PICKED_QTY = 0;
                        shippingOrderEditDTO.TOTAL_ALLOCATED_QTY = 0;
                        shippingOrderEditDTO.TOTAL_REVIEWED_QTY = 0;
                        shippingOrderEditDTO.TOTAL_SHIPPED_QTY = 0;
                        shippingOrderEditDTO.TOTAL_STOCKUP_QTY = 0;
                        lsOrderEditDTO.Add(shippingOrderEditDTO);

                        // Recomputes the original order's totals and status from the lines it
                        // still has, before the new order is saved.
                        UpdateOrder(order, order.shipping_order_detail.ToList());
                        // Each entry returned by SaveShippingOrder is read as a list whose last
                        // element is taken as a message; any entry makes the split fail and rolls
                        // the transaction back.
                        List<string> rs = outboundInfoService.SaveShippingOrder("", lsOrderEditDTO, unity, null, false, false, null, true).Select(s => (s as List<Object>).Last().ToString()).ToList();
                        if (rs.Any())
                        {
                            throw new Exception(String.Join(",", rs));
                        }
                        // The unit of work is committed first and the database transaction after
                        // it, so the updates to the original order and the saved new order become
                        // permanent together.
                        unitofWork.Commit(true);
                        transaction.Commit();
                        syncResults.Add(new SyncResult { IS_OK = "Y", DATA_ID = order.SHIPPING_ORDER_ID });

                    }
                    catch (Exception ex)
                    {
                        // Any exception, including the save messages thrown above, rolls back only
                        // this order and records its message as an N result.
                        transaction.Rollback();
                        syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = ex.Message});

                    }
                }
            }
            return syncResults;
        }


        /// <summary>
        /// Writes one event-log entry per move id under the move-allocation event name, each with a
        /// JSON payload of the source id and the current warehouse gid, on behalf of the logged-in
        /// user and session.
        /// </summary>
        private void SendInvMoveAllocatedMessage(List<string> moveIds)
        {
            DTO_LOGIN_USER_INFO LoginUser = Common.Utility.GetLoginUser();
            string userID = Common.Utility.GetUserSessionID();
            string wh_gid = CommonMethod.GetWhGid(unity);
            Tools.MessageTool.SaveEventLogs("WMS", "移动单分配",
             moveIds.Select(moveId => new Tuple<string, string>
                    (new { SOURCE_ID = moveId, WH_GID = wh_gid }.JsonSerializer(), moveId)).ToList(), LoginUser, userID, whGid: wh_gid);
        }

        /// <summary>
        /// Finds the stockup line that can take a pick of pickedQty for an LPN and SKU and returns
        /// it as a DTO; stockupDetails is always given back with every open line that was matched.
        /// </summary>
        private ShippingWaveStockupDTO GetNeedPickStoupDetail(string lpnId, string skuId, decimal pickedQty, out List<shipping_stockup_detail> stockupDetails)
        {
            ShippingWaveStockupDTO shippingWaveStockup = null;
            // Only lines still New or PartStockup are open; if none exist, CheckStoupDetailsDatas
            // throws before the loop.
            var uncompletedStatus = new[]{ OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            //先找未备货完成的
            stockupDetails = repo.GetByQuery<shipping_stockup_detail>(s => s.LPN_ID == lpnId && s.SKU_ID == skuId
                                                                      && uncompletedStatus.Contains(s.STOCKUP_STATUS_SC));
            CheckStoupDetailsDatas(stockupDetails);
            // Oldest lines are tried first, and the first one with remaining quantity (STOCKUP_QTY
            // - PICKED_QTY) of at least pickedQty wins: with remaining 3 and 8 and a pick of 5,
            // the first line is skipped and the second is chosen.
            foreach (var stockupDetail in stockupDetails.OrderBy(o => o.CREATED_DATE))
            {
                var beyondQty = stockupDetail.STOCKUP_QTY - stockupDetail.PICKED_QTY;
                // Mapped before the quantity test into a candidate, which is kept only when the
                // line can cover the picked quantity; otherwise the result stays null.
                var candidate = new ShippingWaveStockupDTO();
                WmsAutoMapper.Mapper.Map(stockupDetail, candidate);

                if (beyondQty == pickedQty)
                {
                    shippingWaveStockup = candidate;
                    // PICKED_QTY on the result is set to the quantity of this pick, not added to
                    // the quantity already picked on the line.
                    shippingWaveStockup.PICKED_QTY = pickedQty;
                    break;
                }
                if (beyondQty > pickedQty)
                {
                    shippingWaveStockup = candidate;
                    shippingWaveStockup.PICKED_QTY = pickedQty;
                    break;
                }
            }

            // Throws when no open line could cover the whole pick, so the method never returns
            // null.
            CheckStoupDetailsData(shippingWaveStockup);
            return shippingWaveStockup;
        }

        /// <summary>
        /// Throws a BusinessException when no stockup line was chosen.
        /// </summary>
        private void CheckStoupDetailsData(ShippingWaveStockupDTO stockupDetails)
        {
            if (stockupDetails == null)
            {
                throw new BusinessException("未匹配符合条件的备货明细");
            }
        }


        /// <summary>
        /// Throws a BusinessException when the list is null or empty.
        /// </summary>
        private void CheckStoupDetailsDatas(List<shipping_stockup_detail> stockupDetails)
        {
            if (stockupDetails == null || !stockupDetails.Any())
            {
                throw new BusinessException("未匹配符合条件的备货明细");
            }
        }

        /// <summary>
        /// Checks the pick input before any lookup: the LPN and SKU must be non-empty and the
        /// quantity must be above zero, so 0 or a negative value is rejected.
        /// </summary>
        private void CheckStockDetailParamter(string lpnId, string skuId, decimal pickedQty)
        {
            if (string.IsNullOrEmpty(lpnId))
            {
                throw new BusinessException("LPN不能为空");
            }
            if (string.IsNullOrEmpty(skuId))
            {
                throw new BusinessException("货品不能为空");
            }
            if (pickedQty <= 0)
            {
                throw new BusinessException("拣货数量不能小于等与0");
            }
        }

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="unity"></param>
        public SolnoRenExpandService(IWmsWorkContext unity)
        {
            // Every dependency is resolved once here, so all calls on this instance share the same
            // repository, unit of work and processors.
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // Paging options created with their default values.
            this.options = new PackingOptions();
            _receivingProc = unity.Resolve<ReceivingProcessor>();
            _inboundCommond = unity.Resolve<InboundCommonMethod>();
            _commonMethod = unity.Resolve<OutboundCommonMethod>();
            _shippingProcess = unity.Resolve<ShippingProcessor>();


        }

        /// <summary>
        /// 获取出库订单列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetShippingOrderQueryDTOList(SearchParameters seachParameters)
        {
            // Resolves the shipping service from the global container rather than from the
            // injected work context, and hands the search to it unchanged.
            var shippingService = UnityTool.GetUnityContainer().Resolve<IShippingService>();

            var orderList = new List<ShippingOrderQueryDTO>();

            orderList = shippingService.Search(seachParameters);

            return orderList;
        }

        /// <summary>
        /// 获取出库订单Splitno
        /// </summary>
        /// <returns></returns>
        private string GetsplitNo(ShippingOrderEditDTO newOrder)
        {
            // The base number is the part before the first '-', so splitting an order that was
            // already split, such as SO100-01, counts from SO100 again.
            string ordernum = newOrder.SHIPPING_ORDER_ID.Contains("-") == true ? newOrder.SHIPPING_ORDER_ID.Split('-')[0] : newOrder.SHIPPING_ORDER_ID;
            // The suffix is the number of orders whose id is the base number or starts with it and
            // '-', padded to two digits: 3 matches give "SO100-03". From 100 on, the suffix has three
            // digits.
            string splitno = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.shipping_order>>().GetQueryableByQuery(x => x.SHIPPING_ORDER_ID == ordernum || x.SHIPPING_ORDER_ID.StartsWith(ordernum + "-")).Count().ToString("00");
            return ordernum + "-" + splitno;
        }

        /// <summary>
        /// 出库订单重量
        /// </summary>
        /// <param name="order"></param>
        /// <param name="details"></param>
        private void UpdateOrder(shipping_order order, List<shipping_order_detail> details)
        {
            // Collects the execute steps of this order's process lines whose PROCESS_STATUS equals
            // 20; they are passed to the process update at the end.
            var processlines = unity.Resolve<CrudRepository<shipping_process_list>>().GetQueryableByQuery(q => q.ORDER_ID == order.SHIPPING_ORDER_ID).Where(x=>x.PROCESS_STATUS==20).Select(x=>x.EXECUTE_OPSTEP_SC).ToList();


            // Order totals are recomputed from the given lines only, so after a split they cover
            // just the lines the original order kept.
            order.TOTAL_ORDER_QTY = details.Sum(s => s.ORDER_QTY);
            order.TOTAL_STOCKUP_QTY = details.Sum(s => s.STOCKUP_QTY);
            order.TOTAL_ALLOCATED_QTY = details.Sum(s => s.ALLOCATED_QTY);
            order.TOTAL_PICKED_QTY = details.Sum(s => s.PICKED_QTY);
            order.TOTAL_SHIPPED_QTY = details.Sum(s => s.SHIPPED_QTY);
            // Volume and net weight are weighted by ORDER_QTY: lines of 3 units at 0.5 and 4 units
            // at 0.25 give a total volume of 2.5.
            order.TOTAL_VOLUME = details.Sum(d => d.ORDER_QTY * d.VOLUME);
            order.TOTAL_NET_WGT = details.Sum(d => d.ORDER_QTY * d.NET_WGT);
            // SKU_COUNT counts distinct SKUs, so two lines of the same SKU count once.
            order.SKU_COUNT = details.Select(d => d.SKU_ID).Distinct().Count();
            // The status is worked out from the kept lines before the process rows are updated
            // from the same lines.
            order.ORDER_STATUS_SC = _commonMethod.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, unity, details);
            _commonMethod.UpdateShippingOrderProcess(order, unity, repo, processlines, details);
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        /// <param name="ContainerId"></param>
        /// <returns></returns>
        public ContainerQueryDTO GetContainerQueryDTO(string ContainerId)
        {
            // Resolves the container service from the global container, in the same way as
            // GetShippingOrderQueryDTOList, and delegates the lookup by id.
            var c = UnityTool.GetUnityContainer().Resolve<IContainerService>();
            return c.GetContainerQueryDTOById(ContainerId);
        }

        /// <summary>
        /// EFEx工作单元封装
        /// </summary>
        /// <returns></returns>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                // Resolved from the work context on each access rather than stored in a field.
                return unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            }
        }
    }
}
