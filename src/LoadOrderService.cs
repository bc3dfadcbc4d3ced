/*
 * Acts as a load order service: it resolves its repository, unit of work and helper services from
 * one work context when constructed, then offers paged queries over load orders, their detail
 * lines, plan details, transfer details and status rows. Transfer details can be added or updated
 * one at a time, imported in a batch with validation, or deleted, but only while the load is New,
 * PartLoad or Load. Each write stages changes through the repository or the data context and then
 * persists them with a single Commit(true) on the unit of work. The batch import differs: it
 * resolves its own repository and unit of work from the global container. GetUntransfersDetails
 * calls Init and then reads the load order it leaves in _loadOrder. OperationLog writes one
 * operation record per load order and only logs its own failures, so it never fails the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Data.Common;
using Dapper;
using System.Data;
using System;
using Autofac.Core;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Api;

using SCM.WMS7.DTO.Api.OutboundApi;
using SCM.WMS7.DTO.Api.Out;
using SCM.WMS7.DTO.Api.TMS;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Billing;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Contract.WMS7.Service.Inventory;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Api.Other;
using SCM.WMS7.DTO.Api.Out.TMSApi;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Allocate;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.DTO.Api.ThirdParty;
using SCM.WMS7.DTO.ThirdParty;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum.CodeMaster;
using SCM.WMS7.Contract.WMS7.Service.Outbound;
using LoadOrderDetailQueryDTO = SCM.WMS7.DTO.Query.LoadOrderDetailQueryDTO;
using SCM.WMS7.DTO.Enum.Ucc;
using SCM.WMS7.Service.Billing;
using System.Transactions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 装车单服务
    /// </summary>
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        #region 自定义变量

        /// <summary>
        /// Work context that InitUnity resolves every other dependency from; it is also the default
        /// context for OperationLog.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Unit of work whose Commit(true) persists whatever the repository and DataContext have
        /// staged.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private BaseService _baseService;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Cache behind the User property; it stays null until User is first read.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;


        private NextNumGenService _genService;
        private OutboundInfoService _outboundService;
        private OutboundFunction _outboundFunction;
        /// <summary>
        /// Warehouse configuration, read once at construction through CommonMethod.GetWh.
        /// </summary>
        private WHConfigQueryDTO whModel;


        #region loadorder使用的变量

        private string _loadId;
        /// <summary>
        /// Load order state; GetUntransfersDetails reads _loadOrder right after calling
        /// Init(loadId).
        /// </summary>
        private load_order _loadOrder;
        private List<load_order_detail> _loadOrderDetails;
        private List<load_plan_detail> _loadPlanDetails;
        private ShippingContainerService containerService;

        #endregion

        #region 收费

        private BillingService _billingService;
        private ReceivableService _receivbleService;
        private PayableService _payableService;

        #endregion

        private bool _includeTransfer;

        private IOrderInterceptionManager orderInterceptionManager;
        private IOutboundProcessDataProvide dataProvide;
        private List<shipping_pick_detail> _pickDetailList;
        private List<JalvaviaSealApiQueryDTO> _tmsSeals;
        private bool _isUseingTmsSeal;
        private TMSApisServiceClient _tmsClient;
        protected ICommandProcessor preProcess;
        protected IDataProcessor<load_order_detail> additionalProcess;
        protected UDFSettingDTO udf;
        private LoadOrderOption option;

        #endregion


        /// <summary>
        /// 操作人
        /// </summary>
        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                // The session is consulted only on the first read; later reads return the cached
                // user for the life of this service instance.
                if (_user == null)
                {
                    _user = UserSession.UserContext.GetLoginUser();
                }

                return _user;
            }
        }


        /// <summary>
        /// 自动填充模型的通用属性
        /// </summary>
        /// <param name="oraModel">EF模型对象</param>		
        /// <returns>void</returns>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The context-driven common fields are filled first, then the base implementation runs
            // on the same object.
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true, null);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        public LoadOrderService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Every other member relies on the fields set here, so resolution must happen in the
            // constructor.
            this.InitUnity();
        }

        /// <summary>
        /// 初始化Unity的各种属性: every dependency comes from the same work context, so they share its
        /// unit of work and warehouse.
        /// </summary>
        private void InitUnity()
        {
            // All services below come from the same work context, so their changes are committed
            // together by this unit of work.
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _genService = _unity.Resolve<NextNumGenService>();
            _outboundService = _unity.Resolve<OutboundInfoService>();
            _outboundFunction = _unity.Resolve<OutboundFunction>();
            containerService = _unity.Resolve<ShippingContainerService>();
            _billingService = _unity.Resolve<BillingService>();
            _receivbleService = _unity.Resolve<ReceivableService>();
            _payableService = _unity.Resolve<PayableService>();
            whModel = CommonMethod.GetWh(_unity);
        }

        #region 通用装车单查询相关方法

        /// <summary>
        /// 查询装车单明细列标
        /// </summary>
        /// <param name="loadId">装车单Id</param>
        /// <returns></returns>
        List<load_order_detail> GetDetails(string loadId, List<decimal> lineIds = null)
        {
            // A null lineIds returns every line of the load; an empty list returns no rows,
            // because Contains never matches.
            if (lineIds != null)
            {
                return _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId && lineIds.Contains(n.LINE_ID));
            }

            return _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId);
        }

        #endregion

        #region 装车单list

        /// <summary>
        /// 装车单明细list 分页
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>

        /// <summary>
        /// 装车单查询 分页
        /// </summary>
        public List<LoadOrderQueryDTO> SearchLoadOrder(SearchParameters seachParameters, string mercyType = "")
        {
            // The mode type is passed through unchanged, and "PC" is forwarded as the last
            // argument, as in the sibling query methods below.
            return _baseDataEx.GetQueryModeList<load_order, LoadOrderQueryDTO>(seachParameters, mercyType, null, "PC");
        }

        public List<LoadOrderDetailQueryDTO> GetLoadOrderDetailDto(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<load_order_detail, LoadOrderDetailQueryDTO>(seachParameters, "", null, "PC");
        }

        public List<LoadTransferDetailQueryDTO> GetLoadTransferDetailDto(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<load_transfer_detail, LoadTransferDetailQueryDTO>(seachParameters, "", null, "PC");
        }

        public List<LoadPlanDetailQueryDto> LoadPlanDetailQueryDto(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<load_plan_detail, LoadPlanDetailQueryDto>(seachParameters, "", null, "PC");
        }

        public List<load_order_detail> SearchLoadOrderDetail(SearchParameters seachParameters)
        {
            // GetByPage applies the filters and paging carried in seachParameters; ToList runs the
            // query.
            List<load_order_detail> resultList = _repo.GetByPage<load_order_detail>(seachParameters).ToList();
            return resultList;
        }

        /// <summary>
        /// 查询装车单edit
        /// </summary>
        /// <param name="id">Load编号</param>
        /// <returns></returns>
        public LoadOrderEditDTO GetLoadOrderEditDTOById(string id)
        {
            LoadOrderEditDTO resultList =  _baseDataEx.GetEditModel<load_order,LoadOrderEditDTO>(id);
            return resultList ;
           
        }

        /// <summary>
        /// 查询明细列表 分页
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<VLoadOrderDetailListQueryDTO> SearchLoadOrderDetailList(SearchParameters seachParameters)
        {
            // Reads one page of the detail list view and maps it row by row into DTOs.
            var resultList =
                WmsAutoMapper.Mapper.Map<List<v_load_order_detail_list>, List<VLoadOrderDetailListQueryDTO>>(
                    _repo.GetByPage<v_load_order_detail_list>(seachParameters).ToList(),
                    new List<VLoadOrderDetailListQueryDTO>());

            return resultList;
        }

        /// <summary>
        /// 查询装车单明细列标
        /// </summary>
        /// <param name="loadId">装车单Id</param>
        /// <returns></returns>
        public List<LoadOrderDetailQueryDTO> GetDetails(string loadId)
        {
            // Passing null line ids returns all detail lines of the load before mapping.
            List<load_order_detail> details = this.GetDetails(loadId, null);
            return WmsAutoMapper.Mapper.Map<List<load_order_detail>, List<LoadOrderDetailQueryDTO>>(details);
        }
        
   

        /// <summary>
        /// 查询装车单状态
        /// </summary>
        /// <param name="loadId">装车单ID</param>
        /// <returns></returns>
        public List<load_status> GetLoadStatus(string loadId)
        {
            // Status rows are keyed by ORDER_ID, which holds the load id here.
            return _repo.GetByQuery<load_status>(s => s.ORDER_ID == loadId);
        }

        /// <summary>
        /// 查询串车明细
        /// </summary>
        /// <param name="loadId">装车单ID</param>
        /// <returns>串车明细集合</returns>
        private IQueryable<load_transfer_detail> GetLoadTransferDetailQueryable(string loadId)
        {
            // Returns an IQueryable so that callers can add filters before the database is
            // queried, as GetUntransfersDetails does.
            return _repo.GetQueryableByQuery<load_transfer_detail>(n => n.LOAD_ID == loadId);
        }

        /// <summary>
        /// 查询串车明细
        /// </summary>
        /// <param name="loadId">装车单ID</param>
        /// <returns>串车明细集合</returns>
        public List<load_transfer_detail> GetLoadTransferDetails(string loadId)
        {
            return this.GetLoadTransferDetailQueryable(loadId).ToList();
        }

        /// <summary>
        /// 根据ID查询DTO
        /// </summary>
        /// <param name="Id">业务ID</param>
        /// <returns>LoadTransferDetailEditDTO</returns>
        public LoadTransferDetailEditDTO GetLoadTransferDetailDtoById(string Id)
        {
            var model = _repo.Get<load_transfer_detail>(n => n.GUID == Id);
            return WmsAutoMapper.Mapper.Map<load_transfer_detail, LoadTransferDetailEditDTO>(model);
        }

        /// <summary>
        /// 新增串车明细
        /// </summary>
        /// <param name="detailQueryDTO">串车明细DTO</param>
        /// <returns>成功明细</returns>
        public string AddLoadTransferDetailDto(LoadTransferDetailEditDTO detailQueryDTO)
        {
            load_order loadOrder = _repo.GetByID<load_order>(detailQueryDTO.LOAD_ID);
            if (loadOrder == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }

            // Transfer details may change only while the load is New, PartLoad or Load;
            // DeleteLoadTransferDetail and the batch import apply the same guard.
            List<string> statusList = new List<string> { LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString(), LoadOrderStatus.Load.ToString() };
            if (!statusList.Contains(loadOrder.LOAD_STATUS))
            {
                throw new BusinessException(string.Format(C.R("Outbound_000049"), loadOrder.LOAD_ID));
            }

            List<load_transfer_detail> detailall = _repo.GetByQuery<load_transfer_detail>(s => s.LOAD_ID ==detailQueryDTO.LOAD_ID);
            load_transfer_detail first = detailall.FirstOrDefault(x => x.LINE_ID == detailall.Max(xx => xx.LINE_ID));
            decimal lineId = first != null ? first.LINE_ID : 0;
            load_transfer_detail model = WmsAutoMapper.Mapper.Map<LoadTransferDetailEditDTO, load_transfer_detail>(detailQueryDTO);
            AutoFillModelData(model);
            // An empty GUID means create a new row; otherwise the DTO updates an existing transfer
            // detail of this load.
            if (string.IsNullOrEmpty(detailQueryDTO.GUID))
            {
                // The "N" format gives 32 hex digits without hyphens.
                model.GUID = Guid.NewGuid().ToString("N");
                model.LINE_ID = lineId + 1;
                _unitofWork.DataContext.load_transfer_detail.AddRange(model); 
            }
            else
            {
                // The GUID must belong to a transfer detail of this same load; otherwise t is null
                // and the following assignment throws.
                load_transfer_detail t = detailall.FirstOrDefault(d => d.GUID == detailQueryDTO.GUID);
                // Only the container, converge location, the 30 UDF fields and the remark are
                // copied, so LINE_ID, the customer fields and the audit fields keep their stored
                // values.
                t.SHIPPING_CONTAINER_ID = model.SHIPPING_CONTAINER_ID;
                t.LOC_CONVERGE = model.LOC_CONVERGE;
                t.LTD_UDF1 = model.LTD_UDF1;
                t.LTD_UDF2 = model.LTD_UDF2;
                t.LTD_UDF3 = model.LTD_UDF3;
                t.LTD_UDF4 = model.LTD_UDF4;
                t.LTD_UDF5 = model.LTD_UDF5;
                t.LTD_UDF6 = model.LTD_UDF6;
                t.LTD_UDF7 = model.LTD_UDF7;
                t.LTD_UDF8 = model.LTD_UDF8;
                t.LTD_UDF9 = model.LTD_UDF9;
                t.LTD_UDF10 = model.LTD_UDF10;
                t.LTD_UDF11 = model.LTD_UDF11;
                t.LTD_UDF12 = model.LTD_UDF12;
                t.LTD_UDF13 = model.LTD_UDF13;
                t.LTD_UDF14 = model.LTD_UDF14;
                t.LTD_UDF15 = model.LTD_UDF15;
                t.LTD_UDF16 = model.LTD_UDF16;
                t.LTD_UDF17 = model.LTD_UDF17;
                t.LTD_UDF18 = model.LTD_UDF18;
                t.LTD_UDF19 = model.LTD_UDF19;
                t.LTD_UDF20 = model.LTD_UDF20;
                t.LTD_UDF21 = model.LTD_UDF21;
                t.LTD_UDF22 = model.LTD_UDF22;
                t.LTD_UDF23 = model.LTD_UDF23;
                t.LTD_UDF24 = model.LTD_UDF24;
                t.LTD_UDF25 = model.LTD_UDF25;
                t.LTD_UDF26 = model.LTD_UDF26;
                t.LTD_UDF27 = model.LTD_UDF27;
                t.LTD_UDF28 = model.LTD_UDF28;
                t.LTD_UDF29 = model.LTD_UDF29;
                t.LTD_UDF30 = model.LTD_UDF30;
                t.LTD_REMARK = model.LTD_REMARK;
                _repo.Update(t);
            }
            // Both paths are persisted by this one commit, and an empty string is returned on
            // success.
            _unitofWork.Commit(true);
            return "";
        }

        /// <summary>
        /// 查询未操作SO数据
        /// </summary>
        /// <param name="loadId">装车单ID</param>
        /// <returns>集合LoadTransferDetail</returns>
        public List<load_transfer_detail> GetUntransfersDetails(string loadId)
        {
            // Rows are returned only for shipping-container loads not yet marked as transferred
            // (IS_TRANSFER is not "Y"); every other case returns an empty list.
            this.Init(loadId);
            if (_loadOrder == null ||
                _loadOrder.LOAD_MODE != LoadOrderMode.ShippingContainer ||
                _loadOrder.IS_TRANSFER == "Y")
            {
                return new List<load_transfer_detail>();
            }

            // A row counts as not yet transferred when LTD_UDF1 is null, empty or "N".
            return this.GetLoadTransferDetailQueryable(loadId).Where(n => n.LTD_UDF1 == null || n.LTD_UDF1 == string.Empty || n.LTD_UDF1 == "N").ToList();
        }

        /// <summary>
        /// 删除装车明细
        /// </summary>
        /// <param name="loadId">装车ID</param>
        /// <param name="guid">明细ID集合</param>
        public void DeleteLoadTransferDetail(string loadId, List<string> guid)
        {
            load_order loadOrder = _repo.GetByID<load_order>(loadId);
            if (loadOrder == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }

            List<string> statusList = new List<string> { LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString(), LoadOrderStatus.Load.ToString() };
            if (!statusList.Contains(loadOrder.LOAD_STATUS))
            {
                throw new BusinessException(string.Format(C.R("Outbound_000049"), loadOrder.LOAD_ID));
            }

            // Only GUIDs that belong to this load are matched; unknown GUIDs are silently ignored.
            List<load_transfer_detail> details = _repo.GetByQuery<load_transfer_detail>(s => s.LOAD_ID == loadId && guid.Contains(s.GUID));
            foreach (load_transfer_detail detail in details)
            {
                _repo.Delete(detail);
            }

            // All deletions are persisted together by this single commit.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 批量新增串车明细
        /// </summary>
        /// <param name="odDto">模板</param>
        /// <param name="isIncrement">是否增量</param>
        /// <returns>成功明细</returns>
        public List<SyncResult> AddLoadLoadTransferDetail(List<LoadTransferDetailDTO> odDto, bool isIncrement = false)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            // These locals shadow the _repo and _unitofWork fields, so every read, delete and the
            // commit in this method go through the instances resolved here.
            var unity = UnityTool.GetUnityContainer();
            var _repo = unity.Resolve<CrudRepositoryBase>();
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // Errors are reported as SyncResult rows instead of exceptions; IS_OK "N" marks a
                // failure.
                if (odDto == null || odDto.Count < 1)
                {
                    syncResult.Add(new SyncResult() { IS_OK = "N", DATA = odDto, ERROR_MSG = "Data source is null!" });
                    return syncResult;
                }

                // The first row's LOAD_ID is used for the whole batch; LOAD_ID on the other rows
                // is not checked.
                string loadId = odDto.First().LOAD_ID;
                load_order loadOrder = _repo.GetByID<load_order>(loadId);
                if (loadOrder == null)
                {
                    odDto.ForEach(s => syncResult.Add(new SyncResult() { IS_OK = "N", DATA = s, ERROR_MSG = C.R(string.Format(C.R("Outbound_000050"), loadId)) }));
                    return syncResult;
                }
                List<string> statusList = new List<string> { LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString(), LoadOrderStatus.Load.ToString() };
                if (!statusList.Contains(loadOrder.LOAD_STATUS))
                {
                    odDto.ForEach(s => syncResult.Add(new SyncResult() { IS_OK = "N", DATA = s, ERROR_MSG = string.Format(C.R("Outbound_000051"), loadId) }));
                    return syncResult;
                }

                // Distinct customer ids are fetched in one query, so the per-row checks below work
                // in memory; converge locations are fetched the same way.
                List<string> customerList = odDto.Where(q => !string.IsNullOrEmpty(q.CUSTOMER_ID) && q.CUSTOMER_ID != "").Select(n => n.CUSTOMER_ID).Distinct().ToList();
                var customerList1 = _repo.GetByIDs<customer>(s => s.CUSTOMER_ID, customerList).ToList();

                List<string> locIdList = odDto.Where(q => !string.IsNullOrEmpty(q.LOC_CONVERGE) && q.LOC_CONVERGE != "").Select(n => n.LOC_CONVERGE).Distinct().ToList();
                var locationList = _repo.GetByQuery<location_converge>(s => locIdList.Contains(s.LOC_CONVERGE)).ToList();

                // There are four separate validation passes, each adding one error per failing
                // row, so a row can fail more than once. For example, a row with an empty
                // CUSTOMER_ID gets Outbound_000052 here and Outbound_000053 in the next pass,
                // because the lookup never holds an empty id.
                odDto.ForEach(s =>
                {
                    if (string.IsNullOrEmpty(s.CUSTOMER_ID))
                    {
                        syncResult.Add(new SyncResult() { IS_OK = "N", DATA = s, ERROR_MSG = C.R("Outbound_000052") });
                    }
                });

                odDto.ForEach(s =>
                {
                    List<customer> customer = customerList1.Where(q => q.CUSTOMER_ID == s.CUSTOMER_ID).ToList();
                    if (customer == null || customer.Count < 1)
                    {
                        syncResult.Add(new SyncResult() { IS_OK = "N", DATA = s, ERROR_MSG = string.Format(C.R("Outbound_000053"), s.CUSTOMER_ID) });
                    }
                });

                odDto.ForEach(s =>
                {
                    // A converge location is optional and is checked only when one is given.
                    if (!string.IsNullOrEmpty(s.LOC_CONVERGE))
                    {
                        List<location_converge> location = locationList.Where(q => q.LOC_CONVERGE == s.LOC_CONVERGE).ToList();
                        if (location == null || location.Count < 1)
                        {
                            syncResult.Add(new SyncResult() { IS_OK = "N", DATA = s, ERROR_MSG = string.Format(C.R("Outbound_000054"), s.LOC_CONVERGE) });
                        }
                    }
                });

                odDto.ForEach(s =>
                {
                    if (string.IsNullOrEmpty(s.SHIPPING_CONTAINER_ID))
                    {
                        syncResult.Add(new SyncResult() { IS_OK = "N", DATA = s, ERROR_MSG = C.R("Outbound_000055") });
                    }
                });
                // Any validation error stops the import before anything is written.
                if (syncResult.Count > 0)
                {
                    return syncResult;
                }

                // Incremental mode continues after the highest existing line id; replace mode
                // starts again at 1, because the existing rows are deleted below.
                decimal lineId = 0;
                List<load_transfer_detail> detailall = _repo.GetByQuery<load_transfer_detail>(s =>s.LOAD_ID == loadId);
                if (isIncrement)
                {
                    load_transfer_detail first = detailall.FirstOrDefault(x => x.LINE_ID == detailall.Max(xx => xx.LINE_ID));
                    lineId = first != null ? first.LINE_ID : 0;
                }
                List<load_transfer_detail> details = new List<load_transfer_detail>();
                foreach (LoadTransferDetailDTO item in odDto)
                {
                    load_transfer_detail model = WmsAutoMapper.Mapper.Map<LoadTransferDetailDTO, load_transfer_detail>(item, new load_transfer_detail());
                    model.GUID = Guid.NewGuid().ToString("N");
                    // Line ids run consecutively. For example, incremental mode with an existing
                    // maximum of 4 and three new rows gives 5, 6 and 7; replace mode gives 1, 2
                    // and 3.
                    model.LINE_ID = (lineId + 1);

                    // The customer validation above ensures that a match exists, so First cannot
                    // fail here.
                    model.CUSTOMER_NAME = customerList1.Where(q => q.CUSTOMER_ID == item.CUSTOMER_ID).First().CUSTOMER_NAME;
                    lineId++;
                    AutoFillModelData(model);
                    details.Add(model);
                }

                // Replace mode deletes every existing transfer detail of the load in the same unit
                // of work as the inserts.
                if (!isIncrement && detailall.Count > 0)
                {
                    detailall.ForEach(s =>
                    {
                        _repo.Delete(s);
                    });
                }

                if (details.Count > 0)
                {
                    _unitofWork.DataContext.load_transfer_detail.AddRange(details);
                }
                // The success row is added before Commit. If Commit throws, the catch block
                // appends an error row, so the result then holds both rows.
                syncResult.Add(new SyncResult() { IS_OK = "Y", DATA = null, ERROR_MSG = C.R("Outbound_000056") });
                _unitofWork.Commit(true);
            }
            catch (Exception e)
            {
                // Any exception, including one raised during Commit, becomes a result row carrying
                // its message and is not rethrown.
                syncResult.Add(new SyncResult() { IS_OK = "N", DATA = null, ERROR_MSG = e.Message });
            }
            return syncResult;
        }

        #endregion

        /// <summary>
        /// 操作日志: one operation row per load order, marked failed when isSuccess is false; saved at
        /// once with isCommit, else left to the caller's unit of work. A logging failure never fails
        /// the caller's operation.
        /// </summary>
        public void OperationLog(List<string> loadOrderIds, string type, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null, IWmsWorkContext unity = null)
        {
            // Falls back to this service's own work context when the caller supplies none.
            unity = unity ?? _unity;
            try
            {
                var service = unity.Resolve<SCM.WMS7.Service.IService.IShippingOperationService>();
                service.SetUserInfo(user);
                // The failure message key is passed only when isSuccess is false; successful
                // operations get an empty string.
                service.AddOperationInfoNew(loadOrderIds, isSuccess ? string.Empty : "BaseInfoService_000216", "Outbound_000488", string.Empty, type, operationType, CommonMethod.GetWhGid(unity));
                service.InsertOperation();
                // With isCommit false the record is only staged, and saving it is left to the
                // caller's unit of work.
                if (isCommit)
                {
                    service.Save();
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the debug log, so the caller's operation continues
                // unaffected.
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 操作日志 in the warehouse of wh.
        /// </summary>
        public void OperationLog(List<string> loadOrderIds, string type, WHConfigQueryDTO wh, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null)
        {
            // Resolves a container for the given warehouse and passes it on, so the log record
            // gets that warehouse's id from CommonMethod.GetWhGid.
            OperationLog(loadOrderIds, type, operationType, isCommit, isSuccess, user, UnityTool.GetUnityContainer(ref wh));
        }
    }
}
