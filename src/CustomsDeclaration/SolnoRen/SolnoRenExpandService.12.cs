/*
 * Serves a customs-declaration workflow for outbound shipping orders, using repositories and
 * processors that the constructor resolves once from the work context. Several lookups run raw SQL
 * or read by id, and they return null on any exception instead of throwing.
 * UpdateShippingOrderInfo writes an order and its transport row, then commits both together.
 * SetProcessData loads a set of orders and their related rows into shared list fields, and
 * CheckData reads those fields, so it must run after SetProcessData. Private helpers recompute
 * order totals from detail lines and build split order numbers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Linq.Dynamic.Core;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.Framework;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.State;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Utilities;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Panda.DynamicWebApi;
using Microsoft.AspNetCore.Mvc;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 专用Service
    /// </summary>
    public partial class SolnoRenExpandService : BaseService, Common.ApplicationService.IAppService
    {
        #region 属性
        /// <summary>
        /// 登录上下文
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            // Resolved again on every read, so it always reflects the current request's login
            // rather than a cached copy.
            get { return Utility.GetLoginUser(); }
        }


        /// <summary>
        /// 实体存储库
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 实体存储库
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork;

        /// <summary>
        /// 工作单元
        /// </summary>
        public UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get
            {
                return unitofWork;
            }
        }


        /// <summary>
        /// EFEx工作单元封装
        /// </summary>
        /// <returns></returns>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                // Resolved from the work context on each access and never stored in a field.
                return unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            }
        }



        /// <summary>
        /// 装车任务
        /// </summary>
        private string loadId;

        /// <summary>
        /// 装箱选项
        /// </summary>
        private PackingOptions options;

        /// <summary>
        /// 订单条件
        /// </summary>
        private QueryModel conditions;

        private ReceivingProcessor _receivingProc;

        private InboundCommonMethod _inboundCommond;

        private OutboundCommonMethod _commonMethod;

        private ShippingProcessor _shippingProcess;

        /// <summary>
        /// Ids passed to the latest SetProcessData call; CheckData uses them only to build its
        /// error message.
        /// </summary>
        private List<string> _orderIds;

        /// <summary>
        /// This and the lists below are replaced together by SetProcessData and hold rows for the
        /// ids in _orderIds.
        /// </summary>
        private List<shipping_order> _orders;

        private List<shipping_order_detail> _orderDetails;

        private List<shipping_trade_partner> _ordertradepartners;

        private List<shipping_transport> _ordertransports;

        private List<shipping_udf> _orderudfs;

        private List<shipping_process> _orderProcess;

        /// <summary>
        /// 设置条件
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public SolnoRenExpandService SetCondition(QueryModel search)
        {
            // Returns the same instance so the setters can be chained.
            conditions = search;
            return this;
        }
        #endregion

        #region 构造器
        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="unity"></param>
        public SolnoRenExpandService(IWmsWorkContext unity)
        {
            this.unity = unity;
            // Every dependency is resolved once here, so all methods share the same repository and
            // unit of work.
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // Starts from default packing options.
            this.options = new PackingOptions();
            _receivingProc = unity.Resolve<ReceivingProcessor>();
            _inboundCommond = unity.Resolve<InboundCommonMethod>();
            _commonMethod = unity.Resolve<OutboundCommonMethod>();
            _shippingProcess = unity.Resolve<ShippingProcessor>();


        }
        #endregion


        /// <summary>
        /// 设置装车任务
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        public SolnoRenExpandService SetCurrentLoadId(string loadId)
        {
            this.loadId = loadId;
            return this;
        }


        /// <summary>
        /// 获取出库订单列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetShippingOrderQueryDTOList(SearchParameters seachParameters)
        {
            // Resolved from the global container, not from the context passed to the constructor.
            var shippingService = UnityTool.GetUnityContainer().Resolve<IShippingService>();

            var orderList = new List<ShippingOrderQueryDTO>();

            orderList = shippingService.Search(seachParameters);

            return orderList;
        }


        /// <summary>
        /// 获取库区
        /// </summary>
        /// <param name="ShippingOrderId"></param>
        /// <returns></returns>
        public zone GetZone(string ShippingOrderId)
        {
            // Finds the zone of the location on the stock-up line with the lowest LINE_ID for this
            // order; @ShippingOrderId is bound from the anonymous object's property of the same
            // name.
            string sql = "SELECT zone.* FROM `location` AS location JOIN `shipping_stockup_detail` AS shipping_stockup_detail\r\nON location.LOC=shipping_stockup_detail.LOC\r\nJOIN `zone` AS zone \r\nON location.ZONE_ID=zone.ZONE_ID\r\nWHERE shipping_stockup_detail.SHIPPING_ORDER_ID=@ShippingOrderId\r\nORDER BY shipping_stockup_detail.LINE_ID \r\nLIMIT 1";
            try
            {
                return repo.SqlQuery<zone>(sql, new { ShippingOrderId }).FirstOrDefault();
            }
            catch(Exception e)
            {
                // A failed query and an order with no stock-up lines both return null, so callers
                // cannot tell the two apart.
                return null;
            }
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        /// <param name="ContainerId"></param>
        /// <returns></returns>
        public ContainerQueryDTO GetContainerQueryDTO(string ContainerId)
        {
            var c = UnityTool.GetUnityContainer().Resolve<IContainerService>();
            return c.GetContainerQueryDTOById(ContainerId);
        }


        /// <summary>
        /// 更新订单收货区，集结区，发运线路
        /// </summary>
        /// <param name="ShippingOrderId">订单号</param>
        /// <param name="STORAGE_SPACE">集结区</param>
        /// <param name="CONTAINER_ID">发运线路</param>
        public void UpdateShippingOrderInfo(string ShippingOrderId, string STORAGE_SPACE, string CONTAINER_ID)
        {
            // The order and its transport row are both read by the shipping order id, so both rows
            // must exist for that id before the fields below are set.
            var Order = (shipping_order)repo.GetByID<shipping_order>(ShippingOrderId);
            var transport = (shipping_transport)repo.GetByID<shipping_transport>(ShippingOrderId);

            Order.LOC_CONVERGE = STORAGE_SPACE;
            // WAYBILL_NO is always set to "Y", whatever the arguments.
            Order.WAYBILL_NO = "Y";
            // The CONTAINER_ID argument is stored as the vehicle number on the transport row.
            transport.VEHICLE_NUMBER = CONTAINER_ID;

            repo.Update<shipping_order>(Order);
            repo.Update<shipping_transport>(transport);
            // Both updates are committed in one call, after both have been queued.
            unitofWork.Commit(true);
        }

        /// <summary>
        /// 获取集结区
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public location_converge GetLocationConverge(string id)
        {
            try
            {
                // Any exception during the read, not only a missing row, yields null.
                return (location_converge)repo.GetByID<location_converge>(id);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取发运路线
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public container GetContainer(string id)
        {
            try
            {
                // Like the other lookups, errors are turned into a null result.
                return repo.GetByID<container>(id);
            }
            catch (Exception e)
            {
                return null;
            }
           
        }


        /// <summary>
        /// 获取出库单分页列表
        /// </summary>
        /// <param name="wh"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public List<ShippingOrderAndShippingTradePartnerQueryDto> GetShippingOrderAndShippingTradePartnerQueryDtoList(WHConfigQueryDTO wh, GetShippingOrderListDTO input)
        {
            // Returns the order ids allowed by the area authorization settings; when it returns
            // null, no id filter is added below.
            List<string> Shippingorderlist = Common.CommonMethod.ExecAddAuthAreaOrLocByOrderID("PK", wh, null, input.AreaidList, input.Execstep, null, default(SCM.WMS7.DTO.Enum.AreaAuthFilterLevel));
            string sql = VALVATRASql.GetShippingOrderAndTradePartnerSql;
            
            if (!string.IsNullOrEmpty(input.ZONE_ID))
            {
                // Filters are appended with AND, so the base SQL must end inside a WHERE clause,
                // and they must come before LIMIT.
                sql += " AND location.zone_id=@ZONE_ID";
            }
            if (Shippingorderlist != null)
            {
                // The whole id list is passed as the OrderIds parameter of the query call.
                sql += " AND shipping_order.SHIPPING_ORDER_ID in @OrderIds";
            }
            // PageIndex is 1-based: PageIndex 3 with PageSize 20 gives offset 40, so the query
            // ends with LIMIT 40,20.
            int index = (input.PageIndex - 1) * input.PageSize;
            // PageIndex 0 would give a negative offset, so it is treated as the first page.
            if (input.PageIndex == 0)
                index = 0;

            sql += $" LIMIT {index},{input.PageSize}";
            return repo.SqlQuery<ShippingOrderAndShippingTradePartnerQueryDto>(sql, new { ZONE_ID = input.ZONE_ID, OrderIds = Shippingorderlist });
        }



        /// <summary>
        /// 初始化出货单
        /// </summary>
        /// <param name="orderIds"></param>
        public void SetProcessData(List<string> orderIds)
        {
            // Earlier results are dropped first, and the ids are kept so CheckData can report
            // them.
            _orders = null;
            _orderDetails = null;
            _orderIds = orderIds;
            _orders = repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            _orderDetails = repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            // Process rows match on ORDER_ID, while the trade partner, transport and UDF rows
            // below match on SHIPPING_ORDER_ID.
            _orderProcess = repo.GetByIDs<shipping_process>(s => s.ORDER_ID, orderIds).ToList();
            _ordertradepartners = repo.GetByIDs<shipping_trade_partner>(s => s.SHIPPING_ORDER_ID, orderIds).ToList();
            _ordertransports = repo.GetByIDs<shipping_transport>(s => s.SHIPPING_ORDER_ID, orderIds).ToList();
            _orderudfs = repo.GetByIDs<shipping_udf>(s => s.SHIPPING_ORDER_ID, orderIds).ToList();
        }

        /// <summary>
        /// 订单合法性检查
        /// </summary>
        public void CheckData()
        {
            // Passes when at least one requested order was found; it throws if SetProcessData was
            // never called or matched nothing, and the message lists the requested ids joined by
            // commas.
            if (_orders == null || !_orders.Any())
                throw new Exception(string.Format("IDS为:{0}的订单信息不存在,请检查", _orderIds == null ? null : string.Join(",", _orderIds)));
        }


        /// <summary>
        /// 出库订单重量
        /// </summary>
        /// <param name="order"></param>
        /// <param name="details"></param>
        private void UpdateOrder(shipping_order order, List<shipping_order_detail> details)
        {
            // Collects the operation-step codes of this order's process-list rows with
            // PROCESS_STATUS 20 and passes them to UpdateShippingOrderProcess below.
            var processlines = unity.Resolve<CrudRepository<shipping_process_list>>().GetQueryableByQuery(q => q.ORDER_ID == order.SHIPPING_ORDER_ID).Where(x=>x.PROCESS_STATUS==20).Select(x=>x.EXECUTE_OPSTEP_SC).ToList();


            // The totals are sums over the details passed in, not a fresh read, so the list must
            // hold every line of the order.
            order.TOTAL_ORDER_QTY = details.Sum(s => s.ORDER_QTY);
            order.TOTAL_STOCKUP_QTY = details.Sum(s => s.STOCKUP_QTY);
            order.TOTAL_ALLOCATED_QTY = details.Sum(s => s.ALLOCATED_QTY);
            order.TOTAL_PICKED_QTY = details.Sum(s => s.PICKED_QTY);
            order.TOTAL_SHIPPED_QTY = details.Sum(s => s.SHIPPED_QTY);
            // Volume and net weight are per-unit values times ordered quantity: lines of 2×0.5 and
            // 3×1 give a total volume of 4.
            order.TOTAL_VOLUME = details.Sum(d => d.ORDER_QTY * d.VOLUME);
            order.TOTAL_NET_WGT = details.Sum(d => d.ORDER_QTY * d.NET_WGT);
            // Counts distinct SKUs, so two lines for the same SKU count once.
            order.SKU_COUNT = details.Select(d => d.SKU_ID).Distinct().Count();
            // The status is derived from the same detail list, and then the process records are
            // updated using the collected step codes.
            order.ORDER_STATUS_SC = _commonMethod.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, unity, details);
            _commonMethod.UpdateShippingOrderProcess(order, unity, repo, processlines, details);
        }

        /// <summary>
        /// 获取出库订单Splitno
        /// </summary>
        /// <returns></returns>
        private string GetsplitNo(ShippingOrderEditDTO newOrder)
        {
            // The base number is the text before the first '-', so "SO100-02" gives "SO100", and
            // an id without '-' is used whole.
            string ordernum = newOrder.SHIPPING_ORDER_ID.Contains("-") == true ? newOrder.SHIPPING_ORDER_ID.Split('-')[0] : newOrder.SHIPPING_ORDER_ID;
            // The suffix is the number of orders whose id is the base number or starts with it and
            // '-', padded to two digits: 3 matches give "SO100-03". From 100 on, the suffix has three
            // digits.
            string splitno = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.shipping_order>>().GetQueryableByQuery(x => x.SHIPPING_ORDER_ID == ordernum || x.SHIPPING_ORDER_ID.StartsWith(ordernum + "-")).Count().ToString("00");
            // The suffix comes from a count taken at call time, so the result depends on which
            // split orders already exist.
            return ordernum + "-" + splitno;
        }


    }
}
