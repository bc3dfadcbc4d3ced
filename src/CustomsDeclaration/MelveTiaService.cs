/*
 * Handles supplier delivery appointments made against purchase contract lines. Requests are
 * created, edited, deleted, audited into inbound receipts, or rejected, which closes those
 * receipts, and the appointed quantity on each contract line is kept in step. The service also
 * runs paged receipt and shipping-order searches, a pick-and-ship by SKU that can split rows for
 * indivisible goods, a locked background job that repairs order statuses and auto-picks and ships
 * orders, and updates to shipping equipment records. Public entry points load working data into
 * private fields. Private check and build helpers then read those fields in a fixed order, so each
 * helper depends on the steps before it having run on the same instance.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using System.Linq;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using System.Data;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Use;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.ConfigOptions;
using SCM.WMS7.Service.Common.Processor;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx.QueryableExtensions;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Model.Models.Views;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.CustomsDeclaration.sydalio;
using SCM.WMS7.Service.Common.Factory;
using SCM.RoleManage.DTO;
using Autofac;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 送货预约、拣货发货及设备相关
    /// </summary>
    public class MelveTiaService : AppServiceBase, IMelveTiaService
    {
        /// <summary>
        /// Resolves the repository, the inventory-move service and the owner cache once. It also
        /// captures the login user and the warehouse settings current at construction, and every
        /// later operation on this instance uses those values.
        /// </summary>
        public MelveTiaService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unofWork = unitOfWork;
            _loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            _whModel = CommonMethod.GetWh(unity);
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _invMoveService = unity.Resolve<InvMoveService>();
        }


        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unofWork;
        /// <summary>
        /// Second name for the same unit of work as _unofWork. Commits through either one save the
        /// same tracked context.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork => _unofWork;
        /// <summary>
        /// Working state for the delivery-request flows. Each public method fills these fields
        /// before calling the helpers that read them, so results depend on the most recent call on
        /// this instance.
        /// </summary>
        private List<string> _cghtqdids;
        private List<purchase_contract> _purchaseContracts;
        private purchase_contract _purchaseContract;
        private decimal _sendQty;
        private DateTime _sendDate;
        private DTO_LOGIN_USER_INFO _loginUser;
        private delivery_request _orgDelivery;
        private List<delivery_request> _deliveryRequests;
        private List<v_receipt_list> _receipts;
        /// <summary>
        /// Used in two ways: as the owner key read for the early-delivery allowance, and as
        /// OWNER_ID and SKU_OWNER_ID on receipts and receipt lines built from delivery requests.
        /// </summary>
        private string defaultOwnerId = "0";//货主
        /// <summary>
        /// 允许提前送货天数
        /// </summary>
        private int _beforeDays;
        private owner _owner;
        private WHConfigQueryDTO _whModel;
        private CacheOwnerInfo _cacheOwnerInfo;
        private InvMoveService _invMoveService;
        private BaseInfoService _baseInfoService;
        /// <summary>
        /// 拣货
        /// </summary>
        private ShippingPickDetailQueryDTO _pickSearchDto;
        /// <summary>
        /// Pick-by-SKU working state. SetPickBySkuParam fills the inputs, and PickBySku's steps
        /// fill the rest in the order they are called.
        /// </summary>
        private LotAttributeDTO _skuLot;
        private decimal _pickQty;
        private string _toLpnid;
        private string _toCaseid;
        private string _toLoc;
        private string _packId;
        private string _uomId;
        private List<shipping_pick_detail> _pickDetails;
        private List<shipping_order_detail> _orderDetails;
        private shipping_order _order;
        private string _orderId;
        private string _skuId;
        /// <summary>
        /// Set only by SetIsNoCutting when the SKU counts as indivisible. It decides whether
        /// surplus, split and cancel handling applies.
        /// </summary>
        private bool _checkNoCutting;
        /// <summary>
        /// Picked quantity beyond what the order lines still need. It is non-zero only for
        /// indivisible SKUs; see SetSurplusQty.
        /// </summary>
        private decimal _surplusQty;
        /// <summary>
        /// Maps each pick row chosen by BuildProcessPickInfo to the quantity to pick from it. Rows
        /// are consumed in list order.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> _processPickInfo;
        /// <summary>
        /// Rows whose allocation is cancelled and whose stock is moved to a temporary location:
        /// allocated rows that were not chosen, plus the split-off clone.
        /// </summary>
        private List<shipping_pick_detail> _processCancelAllocatedPickInfo;
        /// <summary>
        /// Clone created when a chosen row is only partly picked. It holds the remaining allocation
        /// with a new PICK_ID.
        /// </summary>
        private shipping_pick_detail _processSplitPickInfo;



        /// <summary>
        /// Returns one page of receipts waiting for processing. A receipt qualifies when it has
        /// incomplete process rows at the Received step and none at any other active step. A SKU
        /// filter is turned into a receipt-id list, then applied again after the status filter.
        /// Paging is done in memory after all filtering.
        /// </summary>
        public List<VReceiptListQueryDTO> SearchReceipt(SearchParameters searchParam, string mercyType = null)
        {
            List<VReceiptListQueryDTO> result = new List<VReceiptListQueryDTO>();
            var extIdQuery = searchParam.QueryModel.Items.FirstOrDefault(n => n.Field == "EXTERNAL_RECEIPT_ID");
            var extId2Query = searchParam.QueryModel.Items.FirstOrDefault(n => n.Field == "EXTERNAL_RECEIPT_ID2");
            var skuIdQuery = searchParam.QueryModel.Items.FirstOrDefault(n => n.Field == "SKU_ID");
            // Only when neither external id is given is the SKU turned into a RECEIPT_ID In
            // condition. Otherwise the external ids narrow the search and the SKU is checked after
            // the status filter.
            if (extIdQuery == null && extId2Query == null && skuIdQuery != null)
            {
                var receiptIds = _repo.GetByQuery<receipt_detail>(n => n.SKU_ID == skuIdQuery.Value.ToString(), true).Select(n => n.RECEIPT_ID).Distinct();
                searchParam.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.In, receiptIds.ToArray()));
            }
            var _receiptIdsOfUnProcessed = string.Empty;
            if (skuIdQuery != null)
            {
                // The SKU value is kept before its condition is removed, because the receipt
                // service query cannot filter on SKU_ID and the later narrowing step still needs
                // it.
                _receiptIdsOfUnProcessed = skuIdQuery.Value.ToString();
                searchParam.QueryModel.Items.Remove(skuIdQuery);//从查询参数里面去除SKU_ID这个字段
            }
            // Without a mercyType argument the search uses the Receiving type.
            result = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<IReceiptService>(_unity).SearchReceiptAll(searchParam, "RF", mercyType != null ? mercyType : SCM.WMS7.DTO.Enum.MercyType.Receiving);
            var searchReceiptIds = result.Select(n => n.RECEIPT_ID).ToList();
            // Process rows in these step statuses (Cancelled, Closed, New and 60) are ignored when
            // deciding what is pending.
            var receiptStatusList = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed, CommonStatus.New, 60 };
            var receiptProcessLists = _repo.GetByQuery<receipt_process_list>(n => searchReceiptIds.Contains(n.RECEIPT_ID) && !receiptStatusList.Contains(n.EXECUTE_RPSTEP_SC), true);

            //待处理
            var processReceiptIds = receiptProcessLists.Where(n => n.PROCESS_STATUS < ProcessStatus.Complete && n.EXECUTE_RPSTEP_SC == ReceiptStatus.Received).Select(n => n.RECEIPT_ID).Distinct().ToList();
            //待完成
            var readyCompleteReceiptIds = receiptProcessLists.Where(n => n.PROCESS_STATUS < ProcessStatus.Complete && n.EXECUTE_RPSTEP_SC != ReceiptStatus.Received).Select(n => n.RECEIPT_ID).Distinct().ToList();
            //待处理 = 待处理 - 待完成
            processReceiptIds = processReceiptIds.Except(readyCompleteReceiptIds).ToList();

            result = result.Where(n => processReceiptIds.Contains(n.RECEIPT_ID)).ToList();

            // Keeps only receipts that have a detail line for the requested SKU, checked against
            // the receipts that passed the status filter.
            if (!string.IsNullOrEmpty(_receiptIdsOfUnProcessed) && result.Any())
            {
                var ids = result.Select(n => n.RECEIPT_ID).ToList();
                var sku = _repo.GetByQuery<receipt_detail>(n => ids.Contains(n.RECEIPT_ID) && n.SKU_ID == skuIdQuery.Value.ToString(), true);
                var receiptIds = sku.Select(n => n.RECEIPT_ID).Distinct();
                result = result.Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();
            }

            // Changes the caller's PageInfo in place. A page of 0 becomes 1 and a size of 0
            // becomes 20, so page 3 with size 20 skips 40 rows and takes the next 20.
            var parameters = searchParam.PageInfo;
            parameters.CurrentPage = parameters.CurrentPage == 0 ? 1 : parameters.CurrentPage;
            parameters.PageSize = parameters.PageSize == 0 ? 20 : parameters.PageSize;
            return result.Skip((parameters.CurrentPage - 1) * parameters.PageSize).Take(parameters.PageSize).ToList();
        }
        /// <summary>
        /// Pages shipping orders from the v_shipping_list view. A SKU filter is resolved to
        /// matching order ids through the order detail table, and EXTERNAL_ORDER_ID is applied to
        /// that lookup too when present.
        /// </summary>
        public List<ShippingOrderQueryDTO> GetShippingOrdersByQuery(SearchParameters queryparameters, string @where = null)
        {
            List<ShippingOrderQueryDTO> result = new List<ShippingOrderQueryDTO>();
            var skuIdQuery = queryparameters.QueryModel.Items.FirstOrDefault(n => n.Field == "SKU_ID");
            if (skuIdQuery != null && !string.IsNullOrEmpty(skuIdQuery.Value.ToString()))
            {
                var skuL = new DefaultLambdaExpression<shipping_order_detail>(n => n.SKU_ID == skuIdQuery.Value.ToString());
                var orderQuery = queryparameters.QueryModel.Items.FirstOrDefault(n => n.Field == "EXTERNAL_ORDER_ID");
                if (orderQuery != null && !string.IsNullOrEmpty(orderQuery.Value.ToString()))
                {
                    // The external order id is added to the detail lookup and also stays in the
                    // main condition list, so it filters both queries.
                    skuL.Append("EXTERNAL_ORDER_ID", orderQuery.Value.ToString());
                }
                // Detail rows are loaded into memory before the distinct order ids are taken. The
                // resulting ids replace the SKU_ID condition with a SHIPPING_ORDER_ID In
                // condition.
                var orderIds = _unofWork.DataContext.shipping_order_detail.AsNoTracking().Where(skuL.GetExpression()).ToList().Select(n => n.SHIPPING_ORDER_ID).Distinct();

                queryparameters.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, orderIds.ToArray()));
                queryparameters.QueryModel.Items.Remove(skuIdQuery);
            }
            var v_shipping_lists = _repo.GetByPage<v_shipping_list>(queryparameters, @where, false).ToList();
            result = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(v_shipping_lists, result).ToConvertValue<List<ShippingOrderQueryDTO>>(true, 5);
            return result;
        }

        /// <summary>
        /// 设置收货加急
        /// </summary>
        /// <param name="search">收货单号</param>
        /// <remarks>
        /// 如果收货单已为紧急,则提示订单已加急
        /// </remarks>
        public void UpdateReceiptUDF(SearchParameters search)
        {
            var result = new ApiResult();
            // Applies the caller's search and works on the first receipt it returns.
            IQueryable<receipt> receipts = _repo.GetByPage<receipt>(search, "");
            if (receipts != null)
            {
                var receipt = receipts.FirstOrDefault();
                if (!string.IsNullOrEmpty(receipt.receipt_udf.R_UDF6))
                {
                    // An R_UDF6 that already holds the urgency value makes the call throw, so
                    // nothing is saved. Any other non-empty value is overwritten.
                    receipt.receipt_udf.R_UDF6 = receipt.receipt_udf.R_UDF6.Equals("高") ? throw new Exception("订单已加急") : receipt.receipt_udf.R_UDF6 = "高";
                }
                else
                {
                    receipt.receipt_udf.R_UDF6 = "高";
                }
                // The receipt is updated and committed right away, outside any explicit
                // transaction.
                _repo.Update(receipt);
                _unofWork.Commit(true);
            }

        }
        /// <summary>
        /// 搜索预约合同
        /// </summary>
        /// <param name="param">条件</param>
        public List<PurchaseContractQueryDTO> SearchPurchaseContract(SearchParameters param)
        {
            // A null parameter is replaced with an empty search, so every contract the vendor
            // authority conditions allow is paged.
            if (param is null)
            {
                param = new SearchParameters();
            }
            // Appends the conditions that CommonMethod.GetUserAuthorityCondition returns for the
            // VENDOR field to the caller's query.
            param.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, new string[] { "VENDOR" }));
            return WmsAutoMapper.Mapper.Map<IQueryable<purchase_contract>, List<PurchaseContractQueryDTO>>(_repo.GetByPage<purchase_contract>(param), new List<PurchaseContractQueryDTO>());
        }

        /// <summary>
        /// 创建送货申请
        /// </summary>
        /// <param name="cghtqdids">采购合同清单唯一号</param>
        /// <param name="sendQty">本次送货数量</param>
        /// <param name="sendDate">送货日期</param>
        public List<SyncResult> CreateDeliveryRequest(List<string> cghtqdids,
            decimal sendQty,
            DateTime sendDate)
        {
            // Creates one delivery request for each contract line id, each for the same quantity
            // and date. Checks that concern the whole batch throw before anything is built.
            // Failures for a single line are recorded as "N" and the loop moves on. All successful
            // rows are saved by one commit at the end.
            if (sendQty <= 0)
            {
                throw new BusinessException(C.R("送货申请数量必须大于0"));
            }
            List<SyncResult> syncResult = new List<SyncResult>();
            _cghtqdids = cghtqdids;
            _sendQty = sendQty;
            _sendDate = sendDate;
            // Order matters: contracts must be loaded before the closed check, and the owner must
            // be loaded before SetBeforeDay reads its OWNER_UDF1.
            SetPurchaseContract();
            // If any requested line is closed, the whole batch throws, and the message lists every
            // closed id.
            CheckIsClosed();
            SetDefaultOwner();
            SetBeforeDay();
            foreach (var id in cghtqdids)
            {
                // An id with no matching contract gives null here. CheckIsExist then throws and
                // that id is reported as "N".
                _purchaseContract = _purchaseContracts.FirstOrDefault(n => n.CGHTQDID == id);
                try
                {
                    CheckIsExist();
                    CheckSendQty();
                    CheckSendDate();
                    BuildDeliveryRequestAndInsert();
                    ProcessPurchaseContract();
                    syncResult.Add(new SyncResult { DATA_ID = _purchaseContract.CGHTQDID, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // On failure the contract's CURRENT_SEND_QTY is set to the requested quantity.
                    // That tracked change is saved by the commit below along with the successful
                    // rows.
                    if (_purchaseContract != null)
                    {
                        _purchaseContract.CURRENT_SEND_QTY = _sendQty;
                    }
                    syncResult.Add(new SyncResult { DATA_ID = id, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            // Every delivery row and contract change made in the loop is saved in one transaction.
            // If the commit fails, everything is rolled back and a BusinessException replaces the
            // per-item results.
            using (var trans = _unofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    _unofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }
            return syncResult;
        }
        /// <summary>
        /// 设置采购合同清单
        /// </summary>
        private void SetPurchaseContract()
        {
            _purchaseContracts = _repo.GetByQuery<purchase_contract>(n => _cghtqdids.Contains(n.CGHTQDID), true);
        }
        /// <summary>
        /// 检查是否存在
        /// </summary>
        private void CheckIsExist()
        {
            List<string> existIds = new List<string>();
            if (_purchaseContract is null)
            {
                throw new BusinessException(C.R("数据不存在"));
            }
        }
        /// <summary>
        /// 检查是否已结清
        /// </summary>
        private void CheckIsClosed()
        {
            if (_purchaseContracts.Any(n => n.IS_CLOSED == "Y"))
            {
                List<string> cgIds = _purchaseContracts.Where(n => n.IS_CLOSED == "Y").Select(n => n.CGHTQDID).ToList();
                throw new BusinessException(C.R($"唯一号{string.Join(",", cgIds)}已结清,不允许提交预约"));
            }
        }
        /// <summary>
        /// 检查发送数量
        /// </summary>
        private void CheckSendQty()
        {
            // Example: purchase 100 with 70 already appointed. Sending 40 gives 110 and throws,
            // while sending 30 gives exactly 100 and passes. If either value is null the lifted
            // comparison is false and the check passes.
            decimal? currentAppointmentQty = _purchaseContract.APPOINTMENT_QTY + _sendQty;//本次预约数量
            decimal? purcharseQty = _purchaseContract.PURCHASE_QTY;//采购数量
            if (currentAppointmentQty > purcharseQty)
            {
                throw new BusinessException(C.R("本次申请送货数量超过(采购数量-已预约数量)"));
            }
        }
        /// <summary>
        /// 检查发送日期
        /// </summary>
        private void CheckSendDate()
        {
            // The send date must fall within [DELIVERED_DATE − _beforeDays, DELIVERED_DATE],
            // comparing dates only. Example: delivered on the 10th with 3 days allowed, the 7th to
            // the 10th pass, the 6th fails (6+3 < 10) and the 11th fails. A null DELIVERED_DATE
            // becomes DateTime.MinValue, so any send date fails.
            if ((_sendDate.Date) > _purchaseContract.DELIVERED_DATE.GetValueOrDefault().Date || (_sendDate.Date.AddDays(_beforeDays)) < _purchaseContract.DELIVERED_DATE.GetValueOrDefault().Date)
            {
                throw new BusinessException(C.R("超出允许送货时间范围"));
            }
        }
        /// <summary>
        /// 设置允许提前送货天数
        /// </summary>
        private void SetBeforeDay()
        {
            // The default of 3 days applies when the owner is missing, OWNER_UDF1 is blank or not
            // a number, or it parses to 0. For example "5" gives 5 and "abc" gives 3. A negative
            // number is kept as parsed.
            _beforeDays = 0;
            if (_owner is null || string.IsNullOrWhiteSpace(_owner.OWNER_UDF1))
            {
                _beforeDays = 3;
                return;
            }
            int.TryParse(_owner.OWNER_UDF1, out _beforeDays);
            _beforeDays = _beforeDays == 0 ? 3 : _beforeDays;
            return;
        }
        /// <summary>
        /// 设置货主
        /// </summary>
        private void SetDefaultOwner()
        {
            // Loads the owner keyed by defaultOwnerId. A missing owner is allowed and leads to the
            // default day allowance.
            _owner = _repo.GetByID<owner>(defaultOwnerId);
            return;
        }
        /// <summary>
        /// 生成送货申请详情
        /// </summary>
        private void BuildDeliveryRequestAndInsert()
        {
            delivery_request delivery = new delivery_request();
            // Copies the contract line's fields onto the request with the mapper, then overrides
            // the quantity, date, status and audit fields. The row is only added to the context
            // here and is saved later by the caller's commit.
            WmsAutoMapper.Mapper.Map(_purchaseContract, delivery);
            DateTime now = DateTime.Now;
            delivery.GUID = CommonMethod.GenerateGUID();
            delivery.CURRENT_SEND_QTY = _sendQty;
            delivery.APPOINTMENT_SEND_DATE = _sendDate;
            delivery.CREATED_DATE = now;
            delivery.DELIVERY_REQUEST_STATUS = DeliveryRequestStatus.New;
            delivery.UPDATED_DATE = now;
            delivery.CREATED_BY = _loginUser.UserID;
            delivery.UPDATED_BY = _loginUser.UserID;
            _unofWork.DataContext.delivery_request.Add(delivery);
        }
        /// <summary>
        /// 处理采购合同预约数量
        /// </summary>
        private void ProcessPurchaseContract()
        {
            // _sendQty is added as a signed change. It is positive when creating, negative when
            // deleting or rejecting, and can be either sign when editing. The status is recomputed
            // from the new total.
            _purchaseContract.APPOINTMENT_QTY = _purchaseContract.APPOINTMENT_QTY + _sendQty;
            ProcessPurchaseContractStatus();
            DateTime now = DateTime.Now;
            _purchaseContract.UPDATED_DATE = DateTime.Now;
            _purchaseContract.UPDATED_BY = _loginUser.UserID;
            return;
        }
        /// <summary>
        /// 处理采购合同预约状态
        /// </summary>
        private void ProcessPurchaseContractStatus()
        {
            // Status follows the appointed total. Equal to the purchase quantity gives
            // Appointment, zero gives New, and anything else gives PartAppointment. For example,
            // purchase 100 with 40 appointed is PartAppointment, and after deleting that 40 it is
            // New.
            _purchaseContract.APPOINTMENT_STATUS = _purchaseContract.APPOINTMENT_QTY == _purchaseContract.PURCHASE_QTY ? SydalioAppointmentStatus.Appointment : (_purchaseContract.APPOINTMENT_QTY == 0) ? SydalioAppointmentStatus.New : SydalioAppointmentStatus.PartAppointment;
        }
        /// <summary>
        /// 搜索送货申请明细
        /// </summary>
        /// <param name="param">条件</param>
        public List<DeliveryRequestQueryDTO> SearchDeliveryRequest(SearchParameters param)
        {
            // Same vendor-authority filtering as SearchPurchaseContract, applied to delivery
            // requests.
            if (param is null)
            {
                param = new SearchParameters();
            }
            param.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, new string[] { "VENDOR" }));
            return WmsAutoMapper.Mapper.Map<IQueryable<delivery_request>, List<DeliveryRequestQueryDTO>>(_repo.GetByPage<delivery_request>(param), new List<DeliveryRequestQueryDTO>());
        }
        /// <summary>
        /// 设置送货申请明细
        /// </summary>
        /// <param name="guid">送货申请明细唯一号</param>
        private void SetDeliveryRequest(string guid)
        {
            _orgDelivery = _repo.GetByID<delivery_request>(guid);
        }
        /// <summary>
        /// Used by the delete loop so each id reuses the batch-loaded row instead of another query.
        /// </summary>
        private void SetDeliveryRequest(delivery_request model)
        {
            _orgDelivery = model;
        }
        /// <summary>
        /// 检查送货申请明细是否存在
        /// </summary>
        private void CheckDeliveryRequestIsExist()
        {
            if (_orgDelivery is null)
            {
                throw new BusinessException(C.R("送货申请明细,数据不存在或已删除"));
            }
        }
        /// <summary>
        /// 检查送货申请明细的状态
        /// </summary>
        private void CheckDeliveryRequestStatus()
        {
            // Only requests still in New status may be edited, deleted or checked here, and the
            // message names the request GUID.
            if (_orgDelivery.DELIVERY_REQUEST_STATUS != DeliveryRequestStatus.New)
            {
                throw new BusinessException(C.R("送货申请明细" + _orgDelivery.GUID + ",非开放状态不允许操作"));
            }
        }
        /// <summary>
        /// 更新送货申请明细
        /// </summary>
        /// <param name="guid">送货申请明细唯一号</param>
        /// <param name="sendQty">本次送货数量</param>
        /// <param name="sendDate">送货日期</param>
        public void EditDeliveryRequest(string guid,
            decimal sendQty,
            DateTime sendDate)
        {
            // Edits work on the change in quantity rather than the new total. Example: current 30
            // and new 50 give a change of +20. The contract must have room for +20, the request's
            // CURRENT_SEND_QTY becomes 30+20 = 50, and APPOINTMENT_QTY rises by 20. The owner and
            // day allowance are reloaded because CheckSendDate reads _beforeDays.
            SetDeliveryRequest(guid);
            CheckDeliveryRequestIsExist();
            CheckDeliveryRequestStatus();
            _purchaseContract = _repo.GetByID<purchase_contract>(_orgDelivery.CGHTQDID);
            // The change is the new quantity minus the current one, computed with GetDecReduce. It
            // must be set before CheckSendQty, which adds _sendQty to the appointed total.
            SetSendQty(sendQty);
            CheckSendQty();
            SetDefaultOwner();
            SetBeforeDay();
            _sendDate = sendDate;
            CheckSendDate();
            _orgDelivery.CURRENT_SEND_QTY = _orgDelivery.CURRENT_SEND_QTY + _sendQty;
            _orgDelivery.APPOINTMENT_SEND_DATE = sendDate;
            _orgDelivery.UPDATED_DATE = DateTime.Now;
            _orgDelivery.UPDATED_BY = _loginUser.UserID;
            ProcessPurchaseContract();
            // Saves the request and the contract together in one commit, with no surrounding
            // explicit transaction.
            _unofWork.Commit(true);
            return;
        }
        /// <summary>
        /// 设置送货数量
        /// </summary>
        /// <param name="sendQty">送货数量</param>
        private void SetSendQty(decimal sendQty)
        {
            _sendQty = CommonMethod.GetDecReduce(sendQty, _orgDelivery.CURRENT_SEND_QTY);
            return;
        }
        /// <summary>
        /// 设置送货申请明细
        /// </summary>
        /// <param name="ids">送货申请明细唯一号集合</param>
        private void SetDeliveryRequest(List<string> ids)
        {
            _deliveryRequests = _repo.GetByQuery<delivery_request>(n => ids.Contains(n.GUID), true);
        }
        /// <summary>
        /// 删除送货申请明细
        /// </summary>
        /// <param name="ids">唯一号集合</param>
        public List<SyncResult> DeleteDeliveryRequest(List<string> ids)
        {
            // Loads all requested rows and their contract lines once. Each id is then checked on
            // its own. Requests with no match or not in New status are reported as "N". For the
            // rest, the request's quantity is taken off the contract's appointed total before the
            // row is removed, and one commit saves everything at the end.
            SetDeliveryRequest(ids);
            List<SyncResult> result = new List<SyncResult>();
            var cghtqdids = _deliveryRequests.Select(n => n.CGHTQDID).Distinct();
            _purchaseContracts = _repo.GetByQuery<purchase_contract>(n => cghtqdids.Contains(n.CGHTQDID), true);
            foreach (var id in ids)
            {
                SetDeliveryRequest(_deliveryRequests.FirstOrDefault(n => n.GUID == id));
                try
                {
                    CheckDeliveryRequestIsExist();
                    CheckDeliveryRequestStatus();
                    _purchaseContract = _purchaseContracts.FirstOrDefault(n => n.CGHTQDID == _orgDelivery.CGHTQDID);
                    CheckIsExist();
                    // Subtracting the request's current quantity from 0 gives a negative change,
                    // so ProcessPurchaseContract lowers APPOINTMENT_QTY by what this request had
                    // booked.
                    _sendQty = CommonMethod.GetDecReduce(0, _orgDelivery.CURRENT_SEND_QTY);
                    ProcessPurchaseContract();
                    result.Add(new SyncResult { DATA_ID = id, IS_OK = "Y" });
                    _unofWork.DataContext.delivery_request.Remove(_orgDelivery);
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { DATA_ID = id, ERROR_MSG = ex.Message, IS_OK = "N" });
                }
            }
            _unofWork.Commit(true);
            return result;
        }
        /// <summary>
        /// 手动收货商品明细绑定
        /// </summary>
        /// <param name="editDto">收货单</param>
        /// <param name="requests">送货申请明细</param>
        private void BuildDetailEdit(ReceiptEditDTO editDto, List<delivery_request> requests)
        {
            // Builds one receipt line per delivery request. The expected quantity is
            // CURRENT_SEND_QTY, with null treated as 0. Warehouse id and name, contract id and
            // JHMPSPCID fill LOT_ATTR01 to LOT_ATTR04. The CGHTZYID and CGHTQDID ids go to RD_UDF3
            // and RD_UDF5 so each line can be traced back to its contract line.
            foreach (var item in requests)
            {
                editDto.ReceiptDetailList.Add(new ReceiptDetailEditDTO
                {
                    SKU_ID = item.SKU_ID,
                    EXPECTED_QTY = item.CURRENT_SEND_QTY.GetValueOrDefault(),
                    UOM_ID = item.INTERVAL_UOM,
                    EXTERNAL_RECEIPT_ID = item.SO_CONTRACT_ID,
                    LOT_ATTR01 = item.WH_ID,
                    LOT_ATTR02 = item.WH_NAME,
                    LOT_ATTR03 = item.SO_CONTRACT_ID,
                    LOT_ATTR04 = item.JHMPSPCID,
                    VENDOR_ID = item.VENDOR_ID,
                    VENDOR_NAME = item.VENDOR_NAME,
                    RD_UDF3 = item.CGHTZYID,
                    RD_UDF5 = item.CGHTQDID,
                    OWNER_ID = defaultOwnerId,
                    SKU_OWNER_ID = defaultOwnerId
                });
            }
        }
        /// <summary>
        /// 设置收货单
        /// </summary>
        private void SetReceipt()
        {
            // Loads PurSubmission receipts whose external id matches a request's contract id,
            // excluding cancelled and closed receipts. AuditedDeliveryRequest uses them to add
            // lines to an existing New receipt instead of creating a new one.
            var externalReceiptIds = _deliveryRequests.Select(n => n.SO_CONTRACT_ID).Distinct();
            var noCanProcessReceiptStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
            _receipts = _repo.GetByQuery<v_receipt_list>(n => n.RECEIPT_TYPE_SC == "PurSubmission" && externalReceiptIds.Contains(n.EXTERNAL_RECEIPT_ID) && !noCanProcessReceiptStatus.Contains(n.RECEIPT_STATUS_SC), true);
        }
        /// <summary>
        /// 设置拒绝退回收货单
        /// </summary>
        private void SetReceiptForRejected()
        {
            // Loads the receipts the requests are already linked to through RECEIPT_ID, skipping
            // cancelled and closed ones. Requests with no open receipt are still closed by the
            // reject flow.
            var receciptIds = _deliveryRequests.Select(n => n.RECEIPT_ID).Distinct();
            var noCanProcessReceiptStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
            _receipts = _repo.GetByQuery<v_receipt_list>(n => receciptIds.Contains(n.RECEIPT_ID) && !noCanProcessReceiptStatus.Contains(n.RECEIPT_STATUS_SC), true);
        }
        #region 预配库存
        /// <summary>
        /// 预配库存参数
        /// </summary>
        /// <param name="pickSearchDto">拣货查询实体</param>
        /// <param name="skuLot">批次查询实体</param>
        /// <param name="pickQty">数量</param>
        /// <param name="toLoc">移动目标库位</param>
        /// <param name="toLpnid">移动目标LPNID</param>
        /// <param name="toCaseid">移动目标箱号</param>
        /// <param name="packId">包装</param>
        /// <param name="uomId">单位</param>
        public void SetPickBySkuParam(
            ShippingPickDetailQueryDTO pickSearchDto,
            LotAttributeDTO skuLot,
            decimal pickQty, string toLoc,
            string toLpnid = null, string toCaseid = null,
            string packId = null, string uomId = null)
        {
            // Must be called before PickBySku, which reads every value set here. pickSearchDto is
            // dereferenced for the order and SKU ids, so it cannot be null at this point.
            _pickSearchDto = pickSearchDto;
            _skuLot = skuLot;
            _pickQty = pickQty;
            _toLpnid = toLpnid;
            _toCaseid = toCaseid;
            _toLoc = toLoc;
            _packId = packId;
            _uomId = uomId;
            _orderId = _pickSearchDto.SHIPPING_ORDER_ID;
            _skuId = _pickSearchDto.SKU_ID;
        }
        /// <summary>
        /// 设置移动目标库位
        /// </summary>
        private void SetToLoc()
        {
            // Uses the order's SO_UDF2 as the target location when it has a value. Otherwise it
            // falls back to the fixed location text below.
            if (_repo.GetByID<shipping_udf>(_orderId) != null && !string.IsNullOrEmpty(_order.shipping_udf.SO_UDF2))
            {
                _toLoc = _order.shipping_udf.SO_UDF2;
                return;
            }
            _toLoc = "无车间暂存货位";
        }
        /// <summary>
        /// 设置拣货信息
        /// </summary>
        private void SetPickDetail()
        {
            // Pick rows come from conditions built from the search DTO. When lot attributes are
            // given, the rows are narrowed to lots found in inventory for the same SKU and
            // attributes. The pick query runs only at the final ToList, so both filters reach the
            // database.
            SearchParameters parameters = new SearchParameters();
            if (_pickSearchDto != null)
            {
                CommonMethod.GetSqlWhereByModel<ShippingPickDetailQueryDTO, shipping_pick_detail>(parameters, _pickSearchDto, "", false, true, false, true);
            }
            //万能查询拣货信息
            var entityOfPick = _unofWork.DataContext.shipping_pick_detail.Where(parameters.QueryModel);

            if (_skuLot != null)
            {
                parameters = new SearchParameters();
                if (!string.IsNullOrEmpty(_skuId))
                {
                    parameters.QueryModel.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Equal, _skuId));
                }
                // Builds inventory conditions from the lot-attribute DTO in the same way as the
                // pick conditions above, on top of the SKU condition.
                CommonMethod.GetSqlWhereByModel<LotAttributeDTO, vinventory>(parameters, _skuLot, "", false, true, false, true);
                //万能查询库存
                var entityOfInv = _unofWork.DataContext.vinventory.Where(parameters.QueryModel).ToList();
                //符合条件的批次
                var lots = entityOfInv.Select(n => n.LOT).Distinct().ToList();
                entityOfPick = entityOfPick.Where(n => lots.Contains(n.LOT));
            }


            _pickDetails = entityOfPick.ToList();
        }
        /// <summary>
        /// 构建拣货按箱自动拆分后的单据
        /// </summary>
        private void BuildPickDetailByPack()
        {
            //移动为箱和自动拆分为箱单体都判断
            if (!string.IsNullOrEmpty(_packId) && !string.IsNullOrEmpty(_uomId))
            {
                //获取包含箱和单体的包装主档
                var packDetails = _repo.GetByQuery<pack_detail>(p => p.PACK_ID == _packId, true);
                //获取当前查询的包装主档
                var currentPackDetail = packDetails.FirstOrDefault(p => p.UOM_ID == _uomId);
                //如果是按箱查询的,则移动符合箱条件的库存
                if (currentPackDetail != null && currentPackDetail.PACK_LEVEL == "3")
                {
                    // In level-3 mode the quantity must be a whole number of packs. Example:
                    // PACK_QTY 12 accepts 36 but rejects 30.
                    if (_pickQty % currentPackDetail.PACK_QTY != 0)
                    {
                        throw new BusinessException(C.R("WebApiService_000105"));
                    }
                    //当前是按照箱的单位,将箱号列的库存挪到上面
                    var pickDetails = _pickDetails.FindAll(s => s.UOM_ID == _uomId);
                    if (pickDetails != null)
                    {
                        _pickDetails.RemoveAll(pickDetails);
                    }
                    // Reversing and then inserting each row at index 0 puts the moved rows at the
                    // front in their original relative order. Example: rows A,B are reversed to
                    // B,A; inserting B and then A at 0 gives A,B,… again.
                    pickDetails.Reverse();
                    foreach (var item in pickDetails)
                    {
                        _pickDetails.Insert(0, item);
                    }
                }
                //如果是按单体查询,且可以拆分为箱,则将查询箱的优先挪到上层
                var packDetail3 = packDetails.FirstOrDefault(p => p.PACK_LEVEL == "3");
                // For a level-1 request on a SKU that also has a level-3 pack, rows of that unit
                // whose allocation is at most one pack are moved to the front the same way.
                if (currentPackDetail != null && currentPackDetail.PACK_LEVEL == "1" && packDetail3 != null)
                {
                    var pickDetails = _pickDetails.FindAll(s => s.ALLOCATED_QTY <= packDetail3.PACK_QTY && s.UOM_ID == _uomId);
                    if (pickDetails != null && pickDetails.Any())
                    {
                        _pickDetails.RemoveAll(pickDetails);
                        pickDetails.Reverse();
                        foreach (var item in pickDetails)
                        {
                            _pickDetails.Insert(0, item);
                        }
                    }
                }

            }
        }
        private void SetOrder()
        {
            _order = _repo.GetByID<shipping_order>(_orderId);
        }
        private void CheckOrder()
        {
            if (_order is null)
            {
                throw new BusinessException(C.R("订单" + _orderId + ",数据不存在或已删除!"));
            }
        }
        private void SetOrderDetail()
        {
            // Order lines are limited to those referenced by the selected pick rows, within this
            // order.
            var lindIds = _pickDetails.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
            _orderDetails = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == _orderId && lindIds.Contains(n.LINE_ID), true);
        }
        /// <summary>
        /// 检查订单明细
        /// </summary>
        private void CheckOrderDetail()
        {
            if (!_orderDetails.Any())
            {
                throw new BusinessException(C.R("订单" + _orderId + ",货品" + _skuId + ",没有需要处理的数据!"));
            }
        }
        /// <summary>
        /// 检查拣货信息
        /// </summary>
        private void CheckPickInfo()
        {
            if (!_pickDetails.Any())
            {
                throw new BusinessException(C.R("订单" + _orderId + ",货品" + _skuId + ",没有需要拣货的数据!"));
            }
        }
        private void CheckPickQty()
        {
            // The quantity may not exceed the sum of ALLOCATED_QTY over the selected rows, with
            // nulls skipped. Example: rows allocated 5 and 8 reject 14 and accept 13.
            if (_pickQty > GetCanPickQty())
            {
                throw new BusinessException(C.R("订单" + _orderId + ",货品" + _skuId + ",拣货数量不可大于分配数量!"));
            }
        }
        private decimal? GetCanPickQty()
        {
            return _pickDetails.Sum(n => n.ALLOCATED_QTY);
        }
        /// <summary>
        /// A SKU is indivisible only when its level-3 pack quantity is positive and SKU_UDF2 holds
        /// the marker text. A SKU with no
        /// level-3 pack detail is treated as divisible.
        /// </summary>
        private void SetIsNoCutting()
        {
            var skuModel = _repo.GetByID<sku>(_order.SKU_OWNER_ID, _skuId);
            var skuUdf = _repo.GetByID<sku_udf>(_order.SKU_OWNER_ID, _skuId);
            var _packQty = _repo.Get<pack_detail>(n => n.PACK_ID == skuModel.PACK_ID && n.PACK_LEVEL == "3")?.PACK_QTY;
            if (_packQty > 0 && skuUdf != null && skuUdf.SKU_UDF2 == "通用不可分割")
            {
                _checkNoCutting = true;
            }
        }
        /// <summary>
        /// Chooses rows and quantities adding up to _pickQty minus _surplusQty, each row giving
        /// min(its allocation, what is still needed), and stops once nothing is needed. Example:
        /// need 10 with allocations 4, 4 and 5 takes 4, 4 and 2. For indivisible SKUs with surplus,
        /// rows are taken order line by order line, only for lines still open (original − picked −
        /// shipped &gt; 0).
        /// </summary>
        private void BuildProcessPickInfo()
        {
            _processPickInfo = new Dictionary<shipping_pick_detail, decimal>();
            decimal diffQty = CommonMethod.GetDecReduce(_pickQty, _surplusQty);
            decimal needPickQty;
            //不可分割货品按订单明细拣货
            if (_checkNoCutting && _surplusQty > 0)
            {
                foreach (var detail in _orderDetails.Where(n => n.ORIGINAL_QTY - n.PICKED_QTY - n.SHIPPED_QTY > 0).ToList())
                {
                    var canDistributionQty = CommonMethod.GetDecReduce(detail.ORIGINAL_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);
                    foreach (var pick in _pickDetails.Where(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == detail.LINE_ID && n.ALLOCATED_QTY > 0).ToList())
                    {
                        needPickQty = pick.ALLOCATED_QTY.GetValueOrDefault() > diffQty ? diffQty : pick.ALLOCATED_QTY.GetValueOrDefault();
                        //拆分拣货信息
                        _processPickInfo.Add(pick, needPickQty);
                        canDistributionQty = CommonMethod.GetDecReduce(canDistributionQty, needPickQty);
                        diffQty = CommonMethod.GetDecReduce(diffQty, needPickQty);
                        if (diffQty == 0)
                        {
                            break;
                        }
                    }
                    if (diffQty == 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                //循环拣货
                foreach (var pick in _pickDetails.Where(n => n.ALLOCATED_QTY > 0))
                {
                    needPickQty = pick.ALLOCATED_QTY.GetValueOrDefault() > diffQty ? diffQty : pick.ALLOCATED_QTY.GetValueOrDefault();
                    _processPickInfo.Add(pick, needPickQty);
                    diffQty = CommonMethod.GetDecReduce(diffQty, needPickQty);
                    if (diffQty == 0)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// 构建分拆的单体详情
        /// </summary>
        private void BuildProcessSplitPickInfo()
        {
            // A chosen row that will be only partly picked is cut down to the picked amount. The
            // remainder goes to a new New-status clone with a fresh PICK_ID and zero picked and
            // shipped. Example: allocated 12 with 10 to pick leaves the original at 10 and gives
            // the clone 2. This runs only for indivisible SKUs with surplus.
            if (_checkNoCutting && _surplusQty > 0)
            {
                foreach (var item in _processPickInfo)
                {
                    if (item.Key.ALLOCATED_QTY != item.Value)
                    {
                        _processSplitPickInfo = new shipping_pick_detail();
                        WmsAutoMapper.Mapper.Map(item.Key, _processSplitPickInfo);
                        _processSplitPickInfo.PICK_ID = CommonMethod.GenerateGUID();
                        _processSplitPickInfo.ALLOCATED_QTY = CommonMethod.GetDecReduce(item.Key.ALLOCATED_QTY, item.Value);
                        _processSplitPickInfo.PICKED_QTY = 0;
                        _processSplitPickInfo.SHIPPED_QTY = 0;
                        _processSplitPickInfo.ORDER_STATUS_SC = OrderStatus.New;
                        item.Key.ALLOCATED_QTY = item.Value;
                    }

                }
            }
        }
        /// <summary>
        /// 构建取消分配的明细信息
        /// </summary>
        private void BuildProcessCancelAllocatedPickInfo()
        {
            // Collects the allocated rows that were not chosen, plus the clone. PickBySku cancels
            // their allocation and moves their stock to a temporary location.
            if (_checkNoCutting && _surplusQty > 0)
            {
                _processCancelAllocatedPickInfo = new List<shipping_pick_detail>();
                var pickIds = _processPickInfo.Keys.Select(n => n.PICK_ID).ToList();
                _processCancelAllocatedPickInfo.AddRange(_pickDetails.Where(n => !pickIds.Contains(n.PICK_ID) && n.ALLOCATED_QTY > 0).ToList());
                if (_processSplitPickInfo != null)
                {
                    _processCancelAllocatedPickInfo.Add(_processSplitPickInfo);
                }
            }
        }
        /// <summary>
        /// Surplus is _pickQty plus the sum of (picked − original) over the order lines, floored at
        /// 0. Example: one line with original 10 and picked 0, picking a whole case of 12, gives 12
        /// + (0 − 10) = 2. Ten are then picked against the order and 2 become surplus.
        /// </summary>
        private void SetSurplusQty()
        {
            if (_checkNoCutting)
            {
                _surplusQty = CommonMethod.GetDecPlus(_pickQty, _orderDetails.Sum(n => n.PICKED_QTY - n.ORIGINAL_QTY));
                if (_surplusQty < 0)
                {
                    _surplusQty = 0;
                }
            }
            else
            {
                _surplusQty = 0;
            }
        }
        /// <summary>
        /// 构建临时库位移动单信息
        /// </summary>
        /// <param name="order">订单</param>
        /// <param name="owner">货主</param>
        /// <returns>移动单实体</returns>
        private InvMoveEditDTO BuildInvMoveInfo(shipping_order order, owner owner)
        {
            // Builds a header for a confirmed temporary-location move for the order's owner, with
            // the order id as the external move id and serial control taken from the owner record.
            return new InvMoveEditDTO
            {
                WH_ID = _whModel.WH_GID,
                OWNER_ID = order.OWNER_ID,
                MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = InvMoveType.TemporaryLocation,
                MOVE_REASON_SC = "TemporaryControl",
                SERVICE_TYPE = "",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owner.SERIAL_CONTROL,
                SKU_OWNER_ID = order.SKU_OWNER_ID,
                EXTERNAL_MOVE_ID = order.SHIPPING_ORDER_ID
            };
        }
        /// <summary>
        /// Builds one move line per pick row, moving its full allocated quantity to the converted
        /// target location. Lot attributes are copied when the lot is found, and the pick row's
        /// PICK_UDF10 goes to MOVED_UDF1.
        /// </summary>
        private List<InvMoveDetailEditDTO> BuildInvMoveDetailInfo(inv_move invMove, List<shipping_pick_detail> pickDetails)
        {
            List<InvMoveDetailEditDTO> result = new List<InvMoveDetailEditDTO>();
            int line_id = 1;
            var toLoc = CommonMethod.CoventLoc2DbValue(string.IsNullOrEmpty(_toLoc) ? "" : _toLoc, _unity);
            var lots = pickDetails.Select(s => s.LOT).Distinct().ToList();
            var lot_attribute = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT), true);
            foreach (var item in pickDetails)
            {
                InvMoveDetailEditDTO tInvMoveDetailEditDTO = new InvMoveDetailEditDTO();
                tInvMoveDetailEditDTO.Extend(item);
                tInvMoveDetailEditDTO.MOVE_QTY = item.ALLOCATED_QTY;
                tInvMoveDetailEditDTO.MOVE_CONFIRM_QTY = 0;
                tInvMoveDetailEditDTO.TO_LOC = toLoc;
                tInvMoveDetailEditDTO.MOVE_ID = invMove.MOVE_ID;
                tInvMoveDetailEditDTO.MOVE_STATUS_SC = InvMoveStatus.Allocated;
                tInvMoveDetailEditDTO.MOVED_UDF1 = item.PICK_UDF10; //获取拣货详情的唯一码
                var lot_Attribute = lot_attribute.FirstOrDefault(l => l.LOT == item.LOT);
                if (lot_Attribute != null)
                {
                    tInvMoveDetailEditDTO.Extend(lot_Attribute);
                }
                result.Add(tInvMoveDetailEditDTO);
                tInvMoveDetailEditDTO.LINE_ID = line_id++;
            }

            return result;
        }

        #endregion
        /// <summary>
        /// 按照商品拣货发货
        /// </summary>
        public WebApiResult PickBySku()
        {
            // Runs inside a database transaction and a lock on this order and SKU. It reads the
            // parameters from SetPickBySkuParam. Each step fills fields the next one needs: pick
            // rows, reordering, checks, order and lines, the indivisible flag, surplus, choice,
            // split, then the cancel list. Any failure resets the tracked changes, rolls back and
            // rethrows.
            Common.Processor.PickProcessor pickProc = _unity.Resolve<Common.Processor.PickProcessor>();
            Common.Processor.AllocationProcessor allProc = _unity.Resolve<Common.Processor.AllocationProcessor>();
            shipping_order_detail detail;
            var trans = _unofWork.DataContext.Database.BeginTransaction();
            try
            {
                var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", _orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, _skuId);
                try
                {
                    proxy.SetWhId(_whModel.WH_GID);
                    proxy.Lock();
                    SetPickDetail();
                    BuildPickDetailByPack();
                    CheckPickInfo();
                    CheckPickQty();
                    SetOrder();
                    CheckOrder();
                    SetOrderDetail();
                    CheckOrderDetail();
                    SetIsNoCutting();
                    SetSurplusQty();
                    BuildProcessPickInfo();
                    BuildProcessSplitPickInfo();
                    BuildProcessCancelAllocatedPickInfo();
                    // The split clone is inserted and committed before picking. That commit is
                    // inside the open transaction, so a later failure still rolls it back.
                    if (_processSplitPickInfo != null)
                    {
                        _repo.Insert(_processSplitPickInfo);
                        _unofWork.Commit(true);
                    }
                    // Target LPN, case and location replace the row values only when given.
                    // Otherwise each row keeps its own.
                    _processPickInfo.Keys.ForEach(newmodel =>
                    {
                        newmodel.TO_LPN_ID = !string.IsNullOrEmpty(_toLpnid) ? _toLpnid : newmodel.TO_LPN_ID;
                        newmodel.TO_CASE_ID = !string.IsNullOrEmpty(_toCaseid) ? _toCaseid : newmodel.TO_CASE_ID;
                        newmodel.TO_LOC = !string.IsNullOrEmpty(_toLoc) ? _toLoc : newmodel.TO_LOC;
                    });
                    // Pick processing runs once per order line, with only that line's chosen rows
                    // and quantities. The order totals are then updated once with the overall
                    // quantity.
                    var details = _processPickInfo.Keys.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(p => p.Key, p => p.ToList());
                    //承接待分配数量 
                    var totleqty = _processPickInfo.Values.Sum(n => n);
                    foreach (var item in details)
                    {
                        detail = _orderDetails.First(n => n.LINE_ID == item.Key);
                        var dds = _processPickInfo.Where(n => n.Key.ORDER_LINE_ID == item.Key).ToDictionary(p => p.Key, p => p.Value);
                        pickProc.SetProcessData(_order, detail, null, true, false, true, false, true, false);
                        pickProc.UpdateWave = false;
                        pickProc.HasStockup = false;
                        pickProc.SetOptions(new ShippingOrderOptions
                        {
                            IsNotReloadDetail = false
                        });
                        pickProc.IgnoreStatus();
                        pickProc.SetPickDetails(dds);
                        pickProc.ManualExceute(dds.Keys.ToList());
                    }
                    pickProc.UpdateOrderInfo(totleqty);
                    if (!string.IsNullOrEmpty(pickProc.ExecSqlStr))
                    {
                        // The processors collect SQL text, which is run here on the same context
                        // so it belongs to the transaction.
                        _unofWork.DataContext.Database.ExecuteSqlRaw(pickProc.ExecSqlStr);
                    }
                    // With surplus on an indivisible SKU, the allocation of the leftover rows is
                    // cancelled line by line. Each affected line becomes Picked when ORDER_QTY
                    // equals PICKED_QTY and PartPicked otherwise. The allocation processor then
                    // sets the order status instead of the pick processor.
                    if (_surplusQty > 0 && _checkNoCutting)
                    {
                        if (_processCancelAllocatedPickInfo.Any())
                        {
                            foreach (var pickGroup in _processCancelAllocatedPickInfo.GroupBy(n => n.ORDER_LINE_ID))
                            {
                                detail = _orderDetails.First(n => n.LINE_ID == pickGroup.Key);
                                allProc.SetProcessData(_order, detail, null, true, false, true, false, true, false);
                                allProc.SetOptions(new ShippingOrderOptions
                                {
                                    IsNotReloadDetail = false
                                });
                                allProc.UpdateWave = false;
                                allProc.Cancel(pickGroup.ToList());
                                detail.ORDER_STATUS_SC = detail.ORDER_QTY == detail.PICKED_QTY ? OrderStatus.Picked : OrderStatus.PartPicked;

                            }
                            // Order allocation totals go down by the cancelled amount. Example:
                            // cancelling 2 passes −2.
                            allProc.UpdateOrderInfo(decimal.MinusOne * _processCancelAllocatedPickInfo.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault(), 0);
                            if (!string.IsNullOrEmpty(allProc.ExecSqlStr))
                            {
                                _unofWork.DataContext.Database.ExecuteSqlRaw(allProc.ExecSqlStr);
                            }
                            allProc.UpdateOrderStatus();
                            allProc.SendMessageToOMS();
                        }
                    }
                    else
                    {
                        pickProc.UpdateOrderStatus();
                    }
                    pickProc.SendMessageToOMS();
                    // The cancelled rows' stock is moved to the temporary location through a
                    // confirmed move. SetToLoc runs here because it overrides any _toLoc given by
                    // the caller.
                    if (_surplusQty > 0 && _checkNoCutting && _processCancelAllocatedPickInfo.Any())
                    {
                        SetToLoc();
                        _invMoveService.SetData(BuildInvMoveInfo(_order, _cacheOwnerInfo.GetOwner(_order.SKU_OWNER_ID)), true);
                        _invMoveService.AddDetails(BuildInvMoveDetailInfo(_invMoveService.Order, _processCancelAllocatedPickInfo));
                        _invMoveService.AddComplatedDetails();
                    }

                    // The unit of work commit and then the transaction commit. The lock is
                    // released in the inner finally whether or not they succeed.
                    _unofWork.Commit(true);
                    trans.Commit();
                }
                finally
                {
                    proxy?.Dispose();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Tracked changes are discarded before rollback so the shared context does not
                    // keep failed edits. Rollback errors are only logged, and the original
                    // exception is rethrown.
                    _unofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception ex1)
                {
                    LogEx.LogDebug(ex1.Message);
                }
                LogEx.LogError(ex);
                throw ex;
            }
            finally
            {
                trans?.Dispose();
            }
            return BuiltProcessResult();
        }
        /// <summary>The successful pick's result: EXEC_RESULT "Y" with the order and the quantity picked.</summary>
        private WebApiResult BuiltProcessResult()
        {
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
                ID = _orderId,
                QTY = (_processPickInfo?.Values.Sum() ?? 0).ToString()
            };
        }

        /// <summary>
        /// 自动按照商品拣货发货-后台任务
        /// </summary>
        /// <param name="limitCount">每次处理的订单数</param>
        /// <param name="limitDays">执行天数</param>
        public void AutoOutbound(int limitCount, int limitDays)
        {
            // Background job made of two steps, under a warehouse-wide lock that fails at once if
            // it is already held and expires after 3,600,000 ms (one hour). First it repairs
            // orders whose header status no longer matches their details. Then it picks and ships
            // eligible rows order by order. A limitDays of 0 is rejected, and a limitCount of 0 or
            // less becomes 10.
            if (limitDays == 0)
            {
                throw new BusinessException(C.R("请维护执行天数值"));
            }
            if (limitCount <= 0)
            {
                limitCount = 10;
            }
            var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("MelvetiaPickShipping", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.SetExpireTime(3600000);
                proxy.Lock();
                //针对长时间没出库订单，根据订单明细进行修复订单状态
                DateTime dateTime = DateTime.Now.AddDays(-Convert.ToDouble(365));
                // Finds up to limitCount orders updated in the last 365 days that need status
                // repair. These are orders whose header status differs from the highest detail or
                // pick status (neither equal nor 5 below it), or that have an unexecuted
                // process-list row at step 20. Orders in statuses 60, 150 and 160 are excluded.
                string sqlOrder = $@"
                SELECT DISTINCT SHIPPING_ORDER_ID FROM (SELECT SHIPPING_ORDER_ID FROM (
                SELECT A.SHIPPING_ORDER_ID,A.ORDER_STATUS_SC,MAX(B.ORDER_STATUS_SC) AS D_ORDER_STATUS_SC FROM SHIPPING_ORDER AS A JOIN SHIPPING_ORDER_DETAIL AS B ON A.SHIPPING_ORDER_ID = B.SHIPPING_ORDER_ID
                WHERE A.ORDER_STATUS_SC NOT IN (60,150,160) AND B.ORDER_STATUS_SC NOT IN (150,160) AND A.UPDATED_DATE >= '{dateTime.ToString("yyyy-MM-dd HH:mm:ss")}'
                GROUP BY A.SHIPPING_ORDER_ID,A.ORDER_STATUS_SC
                ) AS A WHERE ORDER_STATUS_SC != D_ORDER_STATUS_SC AND (ORDER_STATUS_SC+5) != D_ORDER_STATUS_SC 
                UNION ALL
                SELECT A.SHIPPING_ORDER_ID FROM SHIPPING_ORDER AS A JOIN SHIPPING_PROCESS_LIST AS B ON A.SHIPPING_ORDER_ID = B.ORDER_ID 
                AND B.EXECUTE_OPSTEP_SC=20 WHERE A.ORDER_STATUS_SC >10 AND A.ORDER_STATUS_SC NOT IN (60,150,160) AND B.EXECUTE_B_DATE IS NULL AND A.UPDATED_DATE >= '{dateTime.ToString("yyyy-MM-dd HH:mm:ss")}'
                UNION ALL
                SELECT SHIPPING_ORDER_ID FROM (
                SELECT A.SHIPPING_ORDER_ID,A.ORDER_STATUS_SC,MAX(B.ORDER_STATUS_SC) AS D_ORDER_STATUS_SC FROM SHIPPING_ORDER AS A JOIN SHIPPING_PICK_DETAIL AS B ON A.SHIPPING_ORDER_ID = B.SHIPPING_ORDER_ID
                WHERE A.ORDER_STATUS_SC NOT IN (60,150,160) AND B.ORDER_STATUS_SC NOT IN (150,160) AND A.UPDATED_DATE >= '{dateTime.ToString("yyyy-MM-dd HH:mm:ss")}'
                GROUP BY A.SHIPPING_ORDER_ID,A.ORDER_STATUS_SC
                ) AS A WHERE D_ORDER_STATUS_SC != 10 AND ORDER_STATUS_SC != D_ORDER_STATUS_SC AND (ORDER_STATUS_SC+5) != D_ORDER_STATUS_SC) AS a ORDER BY SHIPPING_ORDER_ID DESC LIMIT {limitCount}";
                List<ShippingOrderQueryDTO> shippingOrders = _repo.SqlQuery<ShippingOrderQueryDTO>(sqlOrder);
                if (shippingOrders.Any())
                {
                    UpdateShippingOrderSatus(shippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
                }
                //查询需要自动拣货发货的拣货信息
                DateTime dateTime1 = DateTime.Now.AddDays(-Convert.ToDouble(limitDays));
                // Selects pick rows that still have allocation, are in status 10, were created
                // within limitDays, and belong to order lines whose SOD_UDF11 holds the marker
                // text in this query.
                string sql = @$"SELECT DISTINCT A.SHIPPING_ORDER_ID,B.ORDER_LINE_ID,B.PICK_ID FROM SHIPPING_DETAIL_UDF AS A 
                JOIN SHIPPING_PICK_DETAIL AS B ON B.SHIPPING_ORDER_ID = A.SHIPPING_ORDER_ID AND B.ORDER_LINE_ID = A.LINE_ID
                WHERE B.ALLOCATED_QTY > 0 AND B.ORDER_STATUS_SC = 10 AND A.SOD_UDF11 = '自动出库' AND B.CREATED_DATE >= '{dateTime1.ToString("yyyy-MM-dd HH:mm:ss")}'";
                //事务里相关拣货订单数量有限制
                var datas = _repo.SqlQuery<ShippingPickDetailEditDTO>(sql);
                if (!datas.Any())
                {
                    LogEx.LogInfo("没有可拣货发货的信息！");
                    return;
                }
                //订单ids
                var shippingOrderIds = datas.Select(c => c.SHIPPING_ORDER_ID).Distinct().Take(limitCount).ToList();
                var datas1 = datas.Where(w => shippingOrderIds.Contains(w.SHIPPING_ORDER_ID)).GroupBy(c => c.SHIPPING_ORDER_ID).ToList().ToDictionary(k => k.Key, v => v.ToList());
                LogEx.LogInfo("本次执行拣货出库订单: " + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(shippingOrderIds, false));
                var orders = _repo.GetByIDs<shipping_order>(c => c.SHIPPING_ORDER_ID, shippingOrderIds);
                //拣货信息
                var pids = datas.Select(s => s.PICK_ID).ToList();
                var pickDetails = _repo.GetByIDs<shipping_pick_detail>(c => c.PICK_ID, pids);
                var orderList = datas1.Select(x => new OrderDetailAction
                {
                    OrderId = x.Key,
                    LineIds = x.Value.Select(n => n.ORDER_LINE_ID.Value).Distinct().ToList(),
                }).ToList();
                List<string> errorOrderIds = new List<string>();
                // Locks every selected order line at once before any processing. The lock is
                // released when the using block ends.
                using (FunctionStatusProxyService.QuantumLockManagerProxy qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderList))
                {
                    qlm.SetWhId(CommonMethod.GetWhGid(_unity));
                    qlm.Lock();
                    Common.Processor.OrderProcessor.PickProcessor pickProc = _unity.Resolve<Common.Processor.OrderProcessor.PickProcessor>();
                    Common.Processor.OrderProcessor.ShippingProcessor shippingProc = _unity.Resolve<Common.Processor.OrderProcessor.ShippingProcessor>();
                    UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    CacheShippingOrderRelatedData relatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                    // Automatic commits are switched off, so each order's pick and ship are saved
                    // together by AppServiceCommon.Commit. If they fail, both are undone.
                    pickProc.DisabledAutoCommit();//禁止自动提交
                    shippingProc.DisabledAutoCommit();
                    foreach (var orderItem in datas1)
                    {
                        LogEx.LogInfo($"订单:{orderItem.Key},开始执行拣货发货");
                        relatedData.Register(orderItem.Key);
                        var pickDetails1 = pickDetails.Where(w => w.SHIPPING_ORDER_ID == orderItem.Key).OrderBy(o => o.PICK_ID).ToList();
                        //随机可以验证可以拣货的订单 发现拣货一百行左右的出库订单失败，那么拣货出库每次只拣选100数据
                        if (pickDetails1.Count > 100)
                        {
                            LogEx.LogInfo($"订单:{orderItem.Key},执行拣货发货,100拣货信息执行一次");
                            for (int pageInt = 0; ; pageInt++)
                            {
                                List<shipping_pick_detail> nowPickDetails = pickDetails1.Skip(100 * pageInt).Take(100).ToList();
                                if (!nowPickDetails.Any())
                                {
                                    break;
                                }
                                unitOfWorkWrap.ProhibitCommit();
                                try
                                {
                                    AppServiceCommon.Commit(() =>
                                    {
                                        ShippingOrderOptions options = new ShippingOrderOptions
                                        {
                                            IsNotReloadDetail = true
                                        };
                                        // Cached related data is cleared on each page so the next
                                        // page reads the state left by the previous commit.
                                        relatedData.Reset();
                                        LogEx.LogInfo($"订单:{orderItem.Key},执行拣货,{pageInt.ToString()}");
                                        pickProc.SetOptions(options);
                                        pickProc.SetRelatedData(relatedData);
                                        pickProc.SetProcessData(nowPickDetails);
                                        pickProc.Exceute(orderItem.Key);
                                        LogEx.LogInfo($"订单:{orderItem.Key},拣货完成,{pageInt.ToString()}");
                                        shippingProc.SetIsProcessIgnoreStatus(true);
                                        shippingProc.SetRelatedData(relatedData);
                                        LogEx.LogInfo($"订单:{orderItem.Key},执行发货,{pageInt.ToString()}");
                                        // Shipping takes the pick rows the pick processor
                                        // produced, so it ships exactly what was just picked.
                                        shippingProc.SetProcessData(pickProc.PickDetails);
                                        shippingProc.Exceute(orderItem.Key);
                                        LogEx.LogInfo($"订单:{orderItem.Key},发货完成,{pageInt.ToString()}");
                                        unitOfWorkWrap.ResetCommit();//恢复，一次性提交
                                        LogEx.LogInfo($"订单:{orderItem.Key},数据提交完成,{pageInt.ToString()}");
                                    }, Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<ShippingOrderAppService>(_unity));
                                }
                                catch (Exception ex)
                                {
                                    // A failed page or order is reset and logged, and the loop
                                    // goes on. Only failures whose message contains the specific
                                    // text are queued for status repair afterwards.
                                    unitOfWorkWrap.Reset();//如果失败，那么和之前的数据一同还原
                                    if (ex.Message.Contains("数据有误,操作失败"))
                                    {
                                        errorOrderIds.Add(orderItem.Key);
                                    }
                                    LogEx.LogInfo($"订单:{orderItem.Key},执行拣货发货错误，错误信息：{ex.Message}");
                                }
                                if (nowPickDetails.Count < 100)
                                {
                                    break;
                                }
                            }

                        }
                        else
                        {
                            unitOfWorkWrap.ProhibitCommit();//禁止自动提交
                            try
                            {
                                AppServiceCommon.Commit(() =>
                                {
                                    ShippingOrderOptions options = new ShippingOrderOptions
                                    {
                                        IsNotReloadDetail = true
                                    };
                                    LogEx.LogInfo($"订单:{orderItem.Key},执行拣货");
                                    pickProc.SetOptions(options);
                                    pickProc.SetProcessData(pickDetails1);
                                    pickProc.Exceute(orderItem.Key);
                                    LogEx.LogInfo($"订单:{orderItem.Key},拣货完成");
                                    shippingProc.SetIsProcessIgnoreStatus(true);
                                    LogEx.LogInfo($"订单:{orderItem.Key},执行发货");
                                    shippingProc.SetProcessData(pickProc.PickDetails);
                                    shippingProc.Exceute(orderItem.Key);
                                    LogEx.LogInfo($"订单:{orderItem.Key},发货完成");
                                    unitOfWorkWrap.ResetCommit();//恢复，一次性提交
                                    LogEx.LogInfo($"订单:{orderItem.Key},数据提交完成");
                                }, Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<ShippingOrderAppService>(_unity));
                            }
                            catch (Exception ex)
                            {
                                unitOfWorkWrap.Reset();//如果失败，那么和之前的数据一同还原
                                if (ex.Message.Contains("数据有误,操作失败"))
                                {
                                    errorOrderIds.Add(orderItem.Key);
                                }
                                LogEx.LogInfo($"订单:{orderItem.Key},执行拣货发货错误，错误信息：{ex.Message}");
                            }
                        }
                        LogEx.LogInfo($"订单:{orderItem.Key},执行拣货发货完成");
                    }
                }
                if (errorOrderIds.Any())
                {
                    UpdateShippingOrderSatus(errorOrderIds);
                }
            }
            finally
            {
                proxy?.Dispose();
            }
        }
        /// <summary>
        /// 更新订单状态
        /// </summary>
        /// <param name="orderIds">订单集合</param>
        private void UpdateShippingOrderSatus(List<string> orderIds)
        {
            // Repairs statuses in batches of 5 orders, each under its own lock named after its
            // ids. Example: 12 ids give batches of 5, 5 and 2, stopping after the short batch,
            // while 10 ids stop on the empty third batch. Any exception outside the tasks is
            // logged and swallowed.
            LogEx.LogInfo("修复状态订单ID: " + string.Join(",", orderIds.ToArray()));
            try
            {
                int len = 5;
                for (int i = 0; ; i++)
                {
                    var oids = orderIds.Skip(i * len).Take(len).ToList(); ;
                    if (!oids.Any())
                    {
                        break;
                    }
                    string ids = string.Join(",", oids.ToArray().Select(s => s));
                    LogEx.LogInfo("修复状态订单ID: " + ids);
                    // Built on the calling thread. Inside the task it supplies the warehouse id
                    // for the lock and the model for the child container.
                    var task = new TaskContextWithWh(_unity);
                    // This task is waited on before the next batch starts, so the method returns
                    // after the repair is done. Errors thrown inside the task are logged and do
                    // not stop the remaining batches.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateShippingOrderSatus" + ids))
                        {
                            proxy.SetWhId(task.__WHSEID);
                            proxy.Lock();
                            string sqlWh = string.Empty;
                            using (var scope = SCM.WMS7.Service.Tools.UnityTool.GetCreateChildContainer(task.Model))
                            {
                                IWmsWorkContext unityNew = scope.WorkContext as IWmsWorkContext;
                                Common.Processor.AllocationProcessor allProc = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<Common.Processor.AllocationProcessor>(unityNew);
                                // Orders and details are read through this service's own unit of
                                // work, while the allocation processor comes from the child
                                // container. The SQL it produces runs on this service's context.
                                var details = _unofWork.DataContext.shipping_order_detail.Where(n => oids.Contains(n.SHIPPING_ORDER_ID)).ToList();
                                var orders = _unofWork.DataContext.shipping_order.Where(n => oids.Contains(n.SHIPPING_ORDER_ID)).ToList();
                                allProc.UpdateOrderStatus(orders, details);
                                LogEx.LogInfo("分支执行:" + allProc.ExecSqlStr.ToString());
                                if (!string.IsNullOrEmpty(allProc.ExecSqlStr))
                                {
                                    _unofWork.DataContext.Database.ExecuteSqlRaw(allProc.ExecSqlStr.ToString());
                                }
                            }
                        }
                    }).ContinueWith(t => { if (t.IsFaulted) LogEx.LogInfo(t.Exception.InnerException?.Message); }).Wait();
                    if (oids.Count < 5)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogEx.LogInfo(ex.Message);
            }
        }
        /// <summary>
        /// 检查设备明细
        /// </summary>
        /// <param name="id">订单号</param>
        /// <param name="lineId">设备行号</param>
        /// <param name="detail">设备信息</param>
        public void CheckEquipmentDetail(string id, decimal lineId, shipping_equipment_detail detail)
        {
            // Checks in order and throws on the first gap: the detail itself, then the main
            // equipment number, the ID card and the driver name. Each message names the order and
            // line.
            if (detail == null)
            {
                throw new BusinessException(C.R($"订单{id},行号{lineId}设备明细不存在"));
            }

            if (string.IsNullOrEmpty(detail.EQUIPMENT_NO))
            {
                throw new BusinessException(C.R($"订单{id},行号{lineId}主设备号为空"));
            }

            if (string.IsNullOrEmpty(detail.ID_CARD))
            {
                throw new BusinessException(C.R($"订单{id},行号{lineId}身份证号为空"));
            }

            if (string.IsNullOrEmpty(detail.DRIVER_NAME))
            {
                throw new BusinessException(C.R($"订单{id},行号{lineId}司机名称为空"));
            }
        }
        #region  设备衡重变更
        /// <summary>
        /// 保存扫描设备号
        /// </summary>
        /// <param name="datas">保存扫描设备数据</param>
        public void SaveScanEquipmentNo(List<TkShippingEquipmentDetailQueryDTO> datas)
        {
            // Works per EXTERNAL_ORDER_ID2 group, and the first row of each group supplies the
            // equipment number and UDF values. Matched equipment rows in status "10" move to "20".
            // A group with no shipping orders throws, and since the single commit comes after the
            // loop, nothing from any group is saved.
            if (datas.IsEmpty())
            {
                return;
            }
            foreach (var item in datas.GroupBy(x => x.EXTERNAL_ORDER_ID2))
            {
                var group = item.First();
                var shippingLists = _repo.GetQueryableByQuery<v_shipping_list>(x => x.EXTERNAL_ORDER_ID2 == group.EXTERNAL_ORDER_ID2, false);
                if (!shippingLists.Any())
                {
                    throw new BusinessException($"未查询到外部订单号2{group.EXTERNAL_ORDER_ID2}");
                }

                var sodudf13 = item.Select(s => s.SOD_UDF13).Distinct().ToList();
                var shippingOrderIds = shippingLists.Select(x => x.SHIPPING_ORDER_ID).ToList();
                // Takes the DRIVER_NAME values of every input row, not only this group's rows.
                // They are matched against SKU_ID on detail lines and against DRIVER_NAME on
                // equipment rows.
                var skuIds = datas.Select(x => x.DRIVER_NAME).ToList();
                var lineIds = _repo.GetByQuery<v_shipping_detail_list>(
                        x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)
                             && skuIds.Contains(x.SKU_ID) &&
                             sodudf13.Contains(x.SOD_UDF13), true)
                    .Select(c => c.LINE_ID.ToString()).ToList();
                // Equipment rows are matched by order, by DRIVER_NAME, by ID_CARD compared with
                // the detail LINE_ID values as strings, by status "10" and by the group's
                // equipment number.
                _repo.GetByQuery<shipping_equipment_detail>(
                            x =>
                                shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)
                                && skuIds.Contains(x.DRIVER_NAME)
                                && lineIds.Contains(x.ID_CARD)
                                && x.EQIPMENT_STATUS == "10"
                                && x.EQUIPMENT_NO == group.EQUIPMENT_NO
                            , true)
                    .ForEach(item =>
                    {
                        item.EQIPMENT_STATUS = "20";
                        item.SHIPPING_EQUIPMENT_UDF1 = group.SHIPPING_EQUIPMENT_UDF1;
                        item.SHIPPING_EQUIPMENT_UDF2 = group.SHIPPING_EQUIPMENT_UDF2;
                        item.AutoFillModelData(_unity);
                    });
            }
            _unofWork.Commit(true);
        }

        /// <summary>
        /// 更换设备号
        /// </summary>
        /// <param name="equipmentNo">自己的设备号</param>
        /// <param name="equipmentUdf2">自己的设备备注</param>
        /// <param name="newEquipmentNo">新的设备号</param>
        /// <param name="newEquipmentUdf2">新的备注</param>
        /// <param name="equipmentUdf1">设备所在行</param>
        /// <param name="newEquipmentUdf1">新的设备所在行</param>
        public void ReplaceEquipmentNo(string equipmentNo, string equipmentUdf2, string newEquipmentNo,
            string newEquipmentUdf2, string equipmentUdf1, string newEquipmentUdf1)
        {
            // Only status-"20" rows matching the old number, UDF2 and UDF1 are changed. The old
            // number and UDF2 are copied into UDF3 and UDF4 before they are overwritten, so this
            // assignment order keeps the previous values.
            _repo
                .GetByQuery<shipping_equipment_detail>(
                    x => x.EQIPMENT_STATUS == "20"
                         && x.EQUIPMENT_NO == equipmentNo
                         && x.SHIPPING_EQUIPMENT_UDF2 == equipmentUdf2
                         && x.SHIPPING_EQUIPMENT_UDF1 == equipmentUdf1
                    , true)
                .ForEach(item =>
                {
                    item.SHIPPING_EQUIPMENT_UDF3 = equipmentNo;
                    item.SHIPPING_EQUIPMENT_UDF4 = equipmentUdf2;
                    item.EQUIPMENT_NO = newEquipmentNo;
                    item.SHIPPING_EQUIPMENT_UDF2 = newEquipmentUdf2;
                    item.SHIPPING_EQUIPMENT_UDF1 = newEquipmentUdf1;
                    item.AutoFillModelData(_unity);
                });
            _unofWork.Commit(true);
        }
        #endregion

        /// <summary>
        /// 批量审核送货申请,得到的结果会生成入库请求
        /// </summary>
        /// <param name="ids">送货计划标识列表</param>
        /// <returns>操作结果</returns>
        public List<SyncResult> AuditedDeliveryRequest(List<string> ids)
        {
            // If any request is not New, the whole batch throws. Requests are grouped by contract
            // id, JHMPSPCID and vendor, and each group either adds lines to a matching New receipt
            // or creates a new receipt header. Each group is committed on its own, so a
            // SaveReceipt error stops the loop while earlier groups stay saved.
            SetDeliveryRequest(ids);

            if (_deliveryRequests.Any(n => n.DELIVERY_REQUEST_STATUS != DeliveryRequestStatus.New))
            {
                throw new BusinessException(C.R("非开放状态的送货申请明细不允许审核"));
            }
            //批量取入库数据
            SetReceipt();
            //批量创建入库单
            List<SyncResult> result = new List<SyncResult>();
            Dictionary<(string SO_CONTRACT_ID, string JHMPSPCID, string VENDOR_ID), List<delivery_request>> dict = _deliveryRequests.GroupBy(i => (i.SO_CONTRACT_ID, i.JHMPSPCID, i.VENDOR_ID))
                .ToDictionary(g => g.Key, g => g.ToList());

            //创建入库请求,按不同供应商生成入库请求
            v_receipt_list receipt;

            List<object> models = new List<object>();
            ReceiptEditDTO receiptEditDTO;
            InboundInfoService service = _unity.Resolve<InboundInfoService>();
            foreach (var item in dict)
            {
                models = new List<object>();
                receipt = _receipts.FirstOrDefault(n =>
                 n.EXTERNAL_RECEIPT_ID == item.Key.SO_CONTRACT_ID &&
                 n.EXTERNAL_RECEIPT_ID2 == item.Key.JHMPSPCID &&
                 n.VENDOR_ID == item.Key.VENDOR_ID &&
                 n.RECEIPT_STATUS_SC == ReceiptStatus.New);

                receiptEditDTO = new ReceiptEditDTO
                {

                };
                delivery_request firstDeliveryRequest = item.Value.First();
                if (receipt == null)
                {
                    receiptEditDTO.OWNER_ID = defaultOwnerId;
                    receiptEditDTO.SKU_OWNER_ID = defaultOwnerId;
                    receiptEditDTO.RECEIPT_TYPE_SC = "PurSubmission";
                    receiptEditDTO.EXTERNAL_RECEIPT_ID = item.Key.SO_CONTRACT_ID;
                    receiptEditDTO.EXTERNAL_RECEIPT_ID2 = item.Key.JHMPSPCID;
                    receiptEditDTO.R_UDF3 = firstDeliveryRequest.PURCHASE_BY;
                    receiptEditDTO.VENDOR_ID = firstDeliveryRequest.VENDOR_ID;
                    receiptEditDTO.VENDOR_NAME = firstDeliveryRequest.VENDOR_NAME;
                    receiptEditDTO.R_UDF5 = firstDeliveryRequest.PROJECT_NAME;
                    receiptEditDTO.R_UDF9 = "供应商预约";
                    receiptEditDTO.R_UDF10 = "未同步";
                    // New receipts get the vendor, purchaser and project name from the first
                    // request in the group, and are flagged as not yet synced.
                    receiptEditDTO.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
                    receiptEditDTO.IS_EDI_SYNC_FLG = "N";
                }
                else
                {
                    // An existing receipt's header is mapped onto the DTO, so the new lines are
                    // saved against that receipt.
                    WmsAutoMapper.Mapper.Map(receipt, receiptEditDTO);
                }

                BuildDetailEdit(receiptEditDTO, item.Value);
                models.Add(receiptEditDTO);

                List<object> parseMsg = service.SaveReceipt("", models, _unity, null, false, null, true);
                String errMsg = string.Empty;
                if (parseMsg != null && parseMsg.Count > 0)
                {
                    // Each error entry is a list whose second element is the message. All messages
                    // are joined into one BusinessException.
                    foreach (List<object> item2 in parseMsg)
                    {
                        errMsg += item2[1]?.ToString();
                    }
                    throw new BusinessException(errMsg);
                }

                // The receipt id is read back from the DTO passed to SaveReceipt and stored on
                // each request in the group.
                ReceiptEditDTO tempEditDto = models.First() as ReceiptEditDTO;

                item.Value.ForEach(n =>
                {
                    n.DELIVERY_REQUEST_STATUS = DeliveryRequestStatus.Audited;
                    n.AUDITED_BY = _loginUser.UserID;
                    n.AUDITED_DATE = DateTime.Now;
                    n.RECEIPT_ID = tempEditDto.RECEIPT_ID;
                    n.UPDATED_BY = _loginUser.UserID;
                    n.UPDATED_DATE = DateTime.Now;
                });
                _unitofWork.Commit();
                // DATA_ID is the group's contract id and JHMPSPCID joined by a dash, for example
                // "C1-P1".
                result.Add(new SyncResult { DATA_ID = $"{ item.Key.SO_CONTRACT_ID}-{item.Key.JHMPSPCID }", IS_OK = "Y" });
            }

            return result;
        }

        /// <summary>
        /// 批量驳回送货申请,关闭对应的入库请求
        /// </summary>
        /// <param name="ids">送货计划标识列表</param>
        /// <param name="rejectedReason">驳回原因</param>
        /// <returns>操作结果</returns>
        public List<SyncResult> RejectedDeliveryRequest(List<string> ids, string rejectedReason)
        {
            // Requests that are already Closed stop the batch. The rest are grouped by their
            // linked RECEIPT_ID, and each group is handled in its own transaction: close the open
            // receipt (refused if anything was received), close the requests, and take their
            // quantities off the contract lines. A failed group is rolled back and reported as
            // "N", and later groups still run.
            SetDeliveryRequest(ids);
            if (_deliveryRequests.Any(n => n.DELIVERY_REQUEST_STATUS == DeliveryRequestStatus.Closed))
            {
                throw new BusinessException(C.R("关闭状态的送货申请明细不允许再次驳回"));
            }

            //获取当前状态可处理的入库订单数据
            //驳回时，得到可能的入库请求，拒绝入库
            SetReceiptForRejected();
            List<SyncResult> result = new List<SyncResult>();
            // The key is an anonymous type, so DATA_ID in the results reads like "{ RECEIPT_ID =
            // R1 }" rather than the bare id.
            var dictReceiptRejected = _deliveryRequests.GroupBy(i => new { i.RECEIPT_ID })
                .ToDictionary(g => g.Key, g => g.ToList());

            v_receipt_list receipt;
            InboundInfoService service = _unity.Resolve<InboundInfoService>();
            String msg = string.Empty;

            //获取合同项，逐个修改对应的合同项
            _cghtqdids = _deliveryRequests.Select(n => n.CGHTQDID).Distinct().ToList();
            SetPurchaseContract();

            foreach (var item in dictReceiptRejected)
            {
                using IDbContextTransaction transactionObj = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    receipt = _receipts.FirstOrDefault(n => n.RECEIPT_ID == item.Key.RECEIPT_ID);
                    if (receipt != null)
                    {
                        if (receipt.TOTAL_RECEIVED_QTY > 0)
                        {
                            throw new BusinessException(C.R($"入库订单{receipt.RECEIPT_ID},已收货"));
                        }
                        msg = service.CloseReceipt(receipt.RECEIPT_ID, null);

                        if (!string.IsNullOrEmpty(msg))
                        {
                            throw new BusinessException(msg);
                        }
                    }
                    item.Value.ForEach(n =>
                    {
                        n.DELIVERY_REQUEST_STATUS = DeliveryRequestStatus.Closed;
                        n.REJECTED_REASON = rejectedReason;
                        n.UPDATED_BY = _loginUser.UserID;
                        n.UPDATED_DATE = DateTime.Now;
                    });


                    //修改合同项的预约数量
                    var currentCghtqdids =
                        item.Value.Select(n => n.CGHTQDID).Distinct().ToList();
                    List<purchase_contract> wmsPurchaseContractsList =
                        _purchaseContracts.Where(n => currentCghtqdids.Contains(n.CGHTQDID)).ToList();

                    decimal? currentInQty;
                    foreach (var item2 in wmsPurchaseContractsList)
                    {
                        _purchaseContract = item2;
                        // Sums this group's send quantities per contract line and applies the
                        // negative of that sum. Example: requests of 30 and 20 on one line lower
                        // APPOINTMENT_QTY by 50.
                        currentInQty = item.Value.Where(n => n.CGHTQDID == item2.CGHTQDID).Sum(n => n.CURRENT_SEND_QTY);
                        _sendQty = CommonMethod.GetDecReduce(0, currentInQty);
                        ProcessPurchaseContract();
                    }
                    _unitofWork.Commit();
                    transactionObj.Commit();
                    result.Add(new SyncResult { DATA_ID = $"{item.Key}", IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    try
                    {
                        transactionObj.Rollback();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    // After rollback, tracked edits from the failed group are reverted: added
                    // entities are detached and changed ones are reset to their original values.
                    // Without this, the next group's commit would save them.
                    foreach (var entry in _unitofWork.DataContext.ChangeTracker.Entries()
                        .Where(e => e.State != EntityState.Unchanged && e.State != EntityState.Detached).ToList())
                    {
                        if (entry.State == EntityState.Added)
                        {
                            entry.State = EntityState.Detached;
                        }
                        else
                        {
                            entry.CurrentValues.SetValues(entry.OriginalValues);
                            entry.State = EntityState.Unchanged;
                        }
                    }
                    result.Add(new SyncResult { DATA_ID = $"{item.Key}", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }
    }
}
