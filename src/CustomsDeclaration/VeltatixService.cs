/*
 * Creates or updates a shipping order or a receipt from an incoming edit DTO, matching it to a
 * stored record through configurable unique field lists. A caller sets the DTO with SetOrder or
 * SetReceipt, can call InitSaveOrderParam, and then calls SaveShippingOrder or SaveReceipt. Each
 * save fills default field lists, builds a lock key from the unique field values, validates the
 * field names and checks for duplicate incoming details, and then looks up a non-cancelled master
 * by the same fields. When no master matches, the DTO is created through the order or receipt
 * service. Otherwise incoming details are sorted into add, edit and delete sets against the stored
 * lines. Header and detail changes are then applied to cached related-data entities and through
 * raw SQL, and the work is committed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using AutoMapper.Internal;
using Dapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.Framework.Core.DisposeDictionary;
using Quantum.Framework.Core.EFBaseRepository;
using Quantum.Framework.Core.Specification;
using Quantum.Framework.Core.UOW;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Component;
using Quantum.FrameWorkCore.Data_Exchange;
using Quantum.FrameWorkCore.Data_Exchange.CommonTask;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utilitys;
using Quantum.FrameWorkCore.Utilitys.Extension.EntityFrameworkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Http.Requests;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.DigitalWarehouse;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.MobileCustom;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.StoreProcedureParam.Inbound;
using SCM.WMS7.DTO.StoreProcedureParam.Outbound;
using SCM.WMS7.DTO.StoreProcedureParam.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.MessageMq;
using SCM.WMS7.Service.Common.Request;
using SCM.WMS7.Service.DigitalWarehouse.Custom;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.DigitalWarehouse;
using SCM.WMS7.Service.MobileCustom;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WMSServiceFacade;
using SCM.WMS7.Service.WMSServiceFacade.WMSCustomService;
using Expression = System.Linq.Expressions.Expression;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class VeltatixService: IVeltatixService, IAppService
    {
        #region Property

        /// <summary>
        /// Container from which every collaborator is resolved, both in the constructor and again
        /// during a save.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository that both saves use to query the list views when looking up existing masters
        /// and detail rows.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;

        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return _unitofWork; }
        }
        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// Resolved on first read and kept for the life of the instance; if UserContext returns
        /// null, the next read asks again.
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
        private string _ssid;

        /// <summary>
        /// Same lazy pattern as LoginUser, applied to the session id.
        /// </summary>
        private string UserSSID
        {
            get
            {
                if (_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }
                return _ssid;
            }
        }
        #endregion

        #region Common


        /// <summary>
        /// Supplies WH_GID, which scopes the save locks to one warehouse.
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// The constructor already assigns the field, so this normally returns that instance; the
        /// container is asked only if the field is null.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap ??= _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        private BaseInfoService _baseInfoService;
        private InboundFunction _inboundFunction;
        private OutboundInfoService _outboundInfoService;
        private ISkuPackService _skuPackService;
        private CacheOwnerInfo cacheOwnerInfo;
        private ShippingOrderEditDTO _order;
        private ReceiptEditDTO _receipt;
        /// <summary>
        /// Highest detail status that may still be edited; a matched detail above it makes the save
        /// throw. FullParam turns 0 into 10.
        /// </summary>
        private int _detailCheckMaxStatus;
        private bool _isConvertValue;
        /// <summary>
        /// Set only by SetOrder and never cleared; FullParam uses it to pick the default unique
        /// order field.
        /// </summary>
        private bool _isShippingOrder;
        private IShippingOrderService _orderService;
        private IReceiptProcessService _receiptService;
        private CacheShippingOrderRelatedData _shippingRelatedData;
        private CacheReceiptRelatedData _receiptRelatedData;

        /// <summary>
        /// Resolves all collaborators from the same container; the order service, the outbound
        /// service and the related-data caches are resolved again inside the saves.
        /// </summary>
        public VeltatixService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _baseInfoService = unity.Resolve<BaseInfoService>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _skuPackService = unity.Resolve<ISkuPackService>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _orderService = unity.Resolve<IShippingOrderService>();
            _receiptService = unity.Resolve<IReceiptProcessService>();
            _shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _receiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        /// <summary>
        /// Must run before SaveShippingOrder, which reads _order throughout; it also switches
        /// FullParam to the shipping default key.
        /// </summary>
        public void SetOrder(ShippingOrderEditDTO order)
        {
            _order = order;
            _isShippingOrder = true;
        }

        /// <summary>
        /// Must run before SaveReceipt. It leaves _isShippingOrder unchanged, so the receipt
        /// default key applies only if SetOrder was never called on this instance.
        /// </summary>
        public void SetReceipt(ReceiptEditDTO order)
        {
            _receipt = order;
        }

        /// <summary>
        /// Optional. Empty lists and a zero status left here are replaced with defaults by
        /// FullParam at the start of each save.
        /// </summary>
        public void InitSaveOrderParam(List<String> uniqueOrderFields, List<String> uniqueDetailFields,
            int detailCheckMaxStatus, bool isConvertValue)
        {
            _uniqueOrderFields = uniqueOrderFields;
            _uniqueDetailFields = uniqueDetailFields;
            _detailCheckMaxStatus = detailCheckMaxStatus;
            _isConvertValue = isConvertValue;
        }

        /// <summary>
        /// Fills in defaults. Example: a receipt save with no order fields gets
        /// ["EXTERNAL_RECEIPT_ID"] and ["EXTERNAL_LINE_ID"], and a status limit of 0 becomes 10.
        /// Supplied non-empty lists and non-zero limits are kept as given.
        /// </summary>
        void FullParam()
        {
            if (_uniqueOrderFields == null || !_uniqueOrderFields.Any())
            {
                _uniqueOrderFields = new List<string>() { _isShippingOrder ? "EXTERNAL_ORDER_ID" : nameof(ReceiptEditDTO.EXTERNAL_RECEIPT_ID) };
            }

            if (_uniqueDetailFields == null || !_uniqueDetailFields.Any())
            {
                _uniqueDetailFields = new List<string>() { "EXTERNAL_LINE_ID" };
            }

            if (_detailCheckMaxStatus == 0)
            {
                _detailCheckMaxStatus = 10;
            }
        }

        /// <summary>
        /// Property names shared by the DTOs and the views. They drive the lock key, the lookups of
        /// existing masters and details, and the duplicate checks.
        /// </summary>
        List<string> _uniqueOrderFields;
        List<string> _uniqueDetailFields;

        /// <summary>
        /// 订单明细校验
        /// </summary>
        /// <returns></returns>
        void CheckReceiptDetails(List<PropertyInfo> detailProperties)
        {

            // For each incoming detail, builds an equality filter from its unique detail
            // properties that have a non-empty value, then counts how many incoming details pass
            // it. Example: two lines both with EXTERNAL_LINE_ID "10" each count 2, so the check
            // throws.
            foreach (var item in _receipt.ReceiptDetailList)
            {
                var result = item.GenerateUniqueKey(_uniqueDetailFields.ToArray());

                // Only properties named in _uniqueDetailFields go into the filter; empty values
                // are left out rather than matched as empty.
                var matchProperties = detailProperties.Where(p => _uniqueDetailFields.Contains(p.Name)).ToList();
                DefaultLambdaExpression < ReceiptDetailEditDTO > whereExpression = new DefaultLambdaExpression<ReceiptDetailEditDTO>();
                foreach (var property in  matchProperties )
                {
                    var value = property.GetValue(item);
                    if (value != null && !value.ToString().CheckIsNull())
                    {
                        whereExpression.Append(property.Name, value);
                    }
                }

                // The detail itself always passes its own filter, so a count above 1 means another
                // incoming line shares the same key values.
                if (_receipt.ReceiptDetailList.AsQueryable().Where(whereExpression.GetExpression()).Count() > 1)
                {
                    throw new BusinessException("明细存在重复数据");
                }
            }
        }
        /// <summary>
        /// 订单明细校验
        /// </summary>
        /// <returns></returns>
        void CheckOrderDetails(List<PropertyInfo> detailProperties)
        {

            // Same duplicate check as CheckReceiptDetails, applied to the shipping order detail
            // list.
            foreach (var item in _order.ShippingOrderDetailList)
            {
                var result = item.GenerateUniqueKey(_uniqueDetailFields.ToArray());

                var matchProperties = detailProperties.Where(p => _uniqueDetailFields.Contains(p.Name)).ToList();
                DefaultLambdaExpression < ShippingOrderDetailEditDTO > whereExpression = new DefaultLambdaExpression<ShippingOrderDetailEditDTO>();
                foreach (var property in  matchProperties )
                {
                    var value = property.GetValue(item);
                    if (value != null && !value.ToString().CheckIsNull())
                    {
                        whereExpression.Append(property.Name, value);
                    }
                }

                // Greater than 1 because the current detail is itself part of the list it is
                // counted against.
                if (_order.ShippingOrderDetailList.AsQueryable().Where(whereExpression.GetExpression()).Count() > 1)
                {
                    throw new BusinessException("明细存在重复数据");
                }
            }
        }


        #endregion



        #region 创建SO

        /// <summary>
        /// 新增修改SO
        /// </summary>
        /// <returns></returns>
        public string SaveShippingOrder()
        {

            // Returns the matched or newly created order id, or an empty string when every unique
            // order field is blank.
            string orderId = string.Empty;
            var lockLcmKey = nameof(SaveShippingOrder);
            // The lock manager is named after this method, scoped to the warehouse and disposed at
            // the end of the method through the using declaration.
            using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(lockLcmKey);
            lockManager.SetWhId(_whModel.WH_GID);
            lockManager.SetExpireTime(3600 * 1000);

            // Must run before GenerateUniqueKey, because the key is built from _uniqueOrderFields.
            FullParam();
            var lockKey = _order.GenerateUniqueKey(_uniqueOrderFields.ToArray());
            // A key made only of '|' characters means every unique field was empty. Example: two
            // empty fields give "|", which becomes "" after the Replace, so the method returns
            // before locking or saving.
            if (string.IsNullOrWhiteSpace(lockKey.Replace("|", "")))
            {
                return orderId;
            }

            // The lock is re-initialised on the unique key with the NoWait condition and a
            // five-minute expiry before Lock is taken.
            lockManager.Init(lockKey, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
            lockManager.SetExpireTime(5 * 60 * 1000);
            lockManager.Lock();

            // Reflected once here, then passed to the name checks, the duplicate check and the
            // master and detail matching.
            var matchProperties = typeof(ShippingOrderEditDTO).GetProperties().ToList();
            var matchDetailProperties = typeof(ShippingOrderDetailEditDTO).GetProperties().ToList();

            // Name checks run before any database work, so a bad field list fails without touching
            // data.
            CheckShippingOrderUniqueOrderFields(matchProperties);
            CheckShippingOrderDetailUniqueOrderFields(matchDetailProperties);
            CheckOrderDetails(matchDetailProperties);

            _orderService = _unity.Resolve<IShippingOrderService>();

            // Set before the lookup and the writes; the update branch finishes with this.Commit()
            // after all changes are applied.
            UnitOfWorkWrap.ProhibitCommit();


            var exist = GetExistOrder(matchProperties);

            if (exist == null)
            {
                // The creation path is handed entirely to CreatedShippingOrder; the detail diff
                // below is not run.
                orderId = CreatedShippingOrder();

            }
            else
            {
                // A supplied SHIPPING_ORDER_ID must equal the id of the order found by the unique
                // fields.
                if (!string.IsNullOrEmpty(_order.SHIPPING_ORDER_ID)
                    && exist.SHIPPING_ORDER_ID != _order.SHIPPING_ORDER_ID)
                {
                    throw new BusinessException(
                        "传入订单和存在订单不一致，param error");
                }

                orderId = exist.SHIPPING_ORDER_ID;

                // The same manager is locked a second time on the order id whenever that id
                // differs from the unique-key lock.
                if (orderId != lockKey)
                {
                    lockManager.Init(orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                    lockManager.Lock();
                }
                // The resolved id is stamped on the header and on every detail so the later
                // matching and updates refer to the stored order.
                _order.SHIPPING_ORDER_ID = orderId;

                _order.ShippingOrderDetailList.ForEach(n => n.SHIPPING_ORDER_ID = orderId);
                // A fresh cache is registered on the order id. GetOrder, GetDetails, GetDetailLots
                // and GetDetailUdfs read from it, and the Extend calls below change its entities.
                _shippingRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                _shippingRelatedData.Register(orderId);
                _outboundInfoService = _unity.Resolve<OutboundInfoService>();

                var invalidStatus = new[]
                {
                    OrderStatus.Cancelled, OrderStatus.Closed
                };

                // Stored lines from the cache. orderDetails holds the matching view rows, which
                // are used to match incoming lines and to check their quantities.
                var details = _shippingRelatedData.GetDetails();
                var lineIds = details?.Select(n => n.LINE_ID).ToList();
                var orderDetails = _repo.GetByQuery<v_shipping_detail_list>(n =>
                    n.SHIPPING_ORDER_ID == orderId && lineIds.Contains(n.LINE_ID));

                // Any cancelled or closed stored line blocks the whole update.
                if (details != null &&
                    details.Any(n => invalidStatus.Contains(n.ORDER_STATUS_SC)))
                {
                    throw new BusinessException(
                        $"{C.R("SHIPPING_ORDER_ID")}{orderId},存在取消或关闭明细行");
                }


                // addDetails collects new lines, deleteLineIds collects lines to remove,
                // hasMatchLineIds collects stored lines that were matched, and editDetails maps
                // each edited DTO to its quantity change value.
                var addDetails = new List<ShippingOrderDetailEditDTO>();
                var deleteLineIds = new List<decimal>();
                var hasMatchLineIds = new List<decimal>();
                var editDetails = new Dictionary<ShippingOrderDetailEditDTO, decimal>();

                var order = _shippingRelatedData.GetOrder();


                foreach (var detail in _order.ShippingOrderDetailList)
                {
                    detail.GenerateUniqueKey(_uniqueDetailFields.ToArray());
                    var exitDetail = GetExistOrderDetail(detail, matchDetailProperties, orderDetails);
                    if (exitDetail == null)
                    {
                        // A new line falls back to ORIGINAL_QTY when ORDER_QTY is not positive.
                        // Example: ORDER_QTY 0 with ORIGINAL_QTY 5 gives 5. When both are 0 the
                        // line is logged and skipped rather than rejected.
                        detail.ORDER_QTY = detail.ORDER_QTY > 0m ? detail.ORDER_QTY : detail.ORIGINAL_QTY;
                        if (detail.ORDER_QTY <= 0)
                        {
                            LogEx.LogError("新增明细订单量不能为0");
                            continue;
                        }
                        // New lines take their key, owner and external order id from the incoming
                        // header.
                        detail.ORDER_STATUS_SC = OrderStatus.New.ToString();
                        detail.SHIPPING_ORDER_ID = orderId;
                        detail.EXTERNAL_ORDER_ID = _order.EXTERNAL_ORDER_ID;
                        detail.OWNER_ID = _order.OWNER_ID;
                        detail.SKU_OWNER_ID = _order.SKU_OWNER_ID;
                        detail.ORIGINAL_QTY = detail.ORDER_QTY;
                        addDetails.Add(detail);
                    }
                    else
                    {
                        detail.LINE_ID = exitDetail.LINE_ID;
                        // An incoming quantity of 0 on a matched line asks for deletion. This is
                        // allowed only for a New line with no stockup quantity.
                        if (detail.ORDER_QTY == 0m)
                        {
                            if (exitDetail.ORDER_STATUS_SC != OrderStatus.New
                                || exitDetail.STOCKUP_QTY > 0)
                            {
                                throw new BusinessException(String.Format("明细行{0},外部订单行号{1},非开放或已备货不允许删除",
                                    exitDetail.LINE_ID, exitDetail.EXTERNAL_LINE_ID));
                            }

                            deleteLineIds.Add(exitDetail.LINE_ID);
                            continue;
                        }

                        // Matched lines above the status limit (10 by default) cannot be changed.
                        if (exitDetail.ORDER_STATUS_SC > _detailCheckMaxStatus)
                        {
                            throw new BusinessException(String.Format("明细行{0},外部订单行号{1}，状态超出允许修改状态",
                                exitDetail.LINE_ID, exitDetail.EXTERNAL_LINE_ID));
                        }

                        //当明细行的订单量修改时
                        if (detail.ORDER_QTY < exitDetail.ORDER_QTY)
                        {
                            if (detail.ORDER_QTY < CommonMethod.GetDecPlus(exitDetail.ALLOCATED_QTY, exitDetail.PICKED_QTY,
                                                    exitDetail.SHIPPED_QTY)
                                || detail.ORDER_QTY < exitDetail.STOCKUP_QTY)
                            {
                                throw new BusinessException(String.Format("明细行{0},外部订单行号{1}{2},不能小于分拣发数量",
                                    exitDetail.LINE_ID, exitDetail.EXTERNAL_LINE_ID, C.R("ORDER_QTY")));
                            }
                        }

                        detail.ORIGINAL_QTY = detail.ORDER_QTY;
                        // The value stored is CommonMethod.GetDecReduce of the new and stored
                        // ORDER_QTY. The values are summed into TOTAL_ORDER_QTY after the updates.
                        editDetails.Add(detail, CommonMethod.GetDecReduce(detail.ORDER_QTY, exitDetail.ORDER_QTY));

                        hasMatchLineIds.Add(exitDetail.LINE_ID);
                    }
                }

                // Stored lines that no incoming line matched are also deleted, so the incoming
                // detail list stands for the full set of lines.
                deleteLineIds.AddRange(lineIds.Except(hasMatchLineIds));

                //判断存在明细的状态不能删除
                foreach (var lineId in deleteLineIds)
                {
                    var orderDetail = details.First(n => n.LINE_ID == lineId);
                    if (orderDetail.ORDER_STATUS_SC != OrderStatus.New
                        || orderDetail.STOCKUP_QTY > 0)
                    {
                        throw new BusinessException(String.Format("明细行{0},外部订单行号{1},非开放或已备货不允许删除",
                            orderDetail.LINE_ID, orderDetail.EXTERNAL_LINE_ID));
                    }
                }

                // The header is checked and updated first, then lines are deleted, created and
                // updated, the header total is adjusted and the work is committed.
                UpdateMianOrder();
                DeleteDetail(deleteLineIds);
                CreatedDetail(addDetails);
                UpdateDetail(editDetails.Keys.ToList(), details);
                // Adds the summed edit values to the cached order's TOTAL_ORDER_QTY; deleted lines
                // are subtracted in SQL inside DeleteDetail.
                order.TOTAL_ORDER_QTY = CommonMethod.GetDecPlus(order.TOTAL_ORDER_QTY, editDetails.Sum(n => n.Value));
                this.Commit();
            }

            return orderId;
        }

        private void OrderDeleteCheck()
        {
            return;
        }

        #endregion


        #region 创建SO

        /// <summary>
        /// 新增修改收货单
        /// </summary>
        /// <returns></returns>
        public string SaveReceipt()
        {

            // Returns the matched or created receipt id, an empty string for a blank key, or the
            // DATA_ID from the create response.
            string receiptId = string.Empty;
            var lockLcmKey = nameof(SaveReceipt);
            using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(lockLcmKey);
            lockManager.SetWhId(_whModel.WH_GID);
            lockManager.SetExpireTime(3600 * 1000);

            FullParam();
            // Unlike the shipping save, no lock is taken on the unique key; the lock is taken only
            // on the receipt id once an existing receipt is found.
            var lockKey = _receipt.GenerateUniqueKey(_uniqueOrderFields.ToArray());
            if (string.IsNullOrWhiteSpace(lockKey.Replace("|", "")))
            {
                return receiptId;
            }

            var matchProperties = typeof(ReceiptEditDTO).GetProperties().ToList();
            var matchDetailProperties = typeof(ReceiptDetailEditDTO).GetProperties().ToList();

            // These checks only compare the field lists with the property names, so they apply to
            // the receipt types as well.
            CheckShippingOrderUniqueOrderFields(matchProperties);
            CheckShippingOrderDetailUniqueOrderFields(matchDetailProperties);
            CheckReceiptDetails(matchDetailProperties);
            var exist = GetExistReceipt(matchProperties);

            //创建新订单
            if (exist == null)
            {
                // Creation goes through ReceiptAppService with a one-element list and "new". Any
                // response other than IS_OK "Y", including a null response, throws with ERROR_MSG
                // or an empty message.
                var response = _unity.Resolve<ReceiptAppService>().CreateReceiptAsPossible(new List<ReceiptEditDTO>() { _receipt }, "new").FirstOrDefault();
                if ("Y" != response?.IS_OK)
                {
                    throw new BusinessException(response?.ERROR_MSG??"");
                }

                return response?.DATA_ID?.ToString();
            }
            else
            {
                //修改的时候主键修改了
                if (!string.IsNullOrEmpty(_receipt.RECEIPT_ID)
                    && exist.RECEIPT_ID != _receipt.RECEIPT_ID)
                {
                    throw new BusinessException(
                        "传入订单和存在订单不一致，param error");
                }

                lockManager.Init(exist.RECEIPT_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                lockManager.Lock();

                // Set after the lock is taken and before any receipt writes.
                UnitOfWorkWrap.ProhibitCommit();

                receiptId = exist.RECEIPT_ID;
                _receiptRelatedData = _unity.Resolve<CacheReceiptRelatedData>();
                _receiptRelatedData.Register(receiptId);
                var order = _receiptRelatedData.GetOrder();

                _receipt.RECEIPT_ID = receiptId;
                // Incoming details take their receipt id, external receipt id and owners from the
                // stored receipt rather than from the incoming header.
                _receipt.ReceiptDetailList.ForEach(n =>
                {
                    n.RECEIPT_ID = receiptId;
                    n.EXTERNAL_RECEIPT_ID = order.EXTERNAL_RECEIPT_ID;
                    n.OWNER_ID = order.OWNER_ID;
                    n.SKU_OWNER_ID = order.SKU_OWNER_ID;
                });

                _receiptRelatedData = _unity.Resolve<CacheReceiptRelatedData>();
                _receiptRelatedData.Register(receiptId);
                var invalidStatus = new[]
                {
                    OrderStatus.Cancelled, OrderStatus.Closed
                };



                // Stored lines and their view rows, read the same way as in the shipping save.
                var details = _receiptRelatedData.GetDetails();
                var lineIds = details?.Select(n => n.LINE_ID).ToList();
                var orderDetails = _repo.GetByQuery<v_receipt_detail_list>(n =>
                    n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID));

                if (details != null &&
                    details.Any(n => invalidStatus.Contains(n.RECEIPT_STATUS_SC)))
                {
                    throw new BusinessException(
                        $"{C.R("RECEIPT_ID")}{receiptId},存在取消或关闭明细行");
                }


                var addDetails = new List<ReceiptDetailEditDTO>();
                var deleteLineIds = new List<decimal>();
                var editDetails = new Dictionary<ReceiptDetailEditDTO, decimal>();
                var hasMatchLineIds = new List<decimal>();

                foreach (var detail in _receipt.ReceiptDetailList)
                {
                    detail.GenerateUniqueKey(_uniqueDetailFields.ToArray());
                    
                    var exitDetail = GetExistReceiptDetail(detail, matchDetailProperties, orderDetails);
                    if (exitDetail == null)
                    {
                        // New receipt lines need a positive EXPECTED_QTY, with no fallback to
                        // ORIGINAL_QTY; lines at zero or below are logged and skipped.
                        if (detail.EXPECTED_QTY <= 0)
                        {
                            LogEx.LogError("新增明细订单量不能为0");
                            continue;
                        }
                        detail.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
                        detail.ORIGINAL_QTY = detail.EXPECTED_QTY;
                        addDetails.Add(detail);
                    }
                    else
                    {
                        detail.LINE_ID = exitDetail.LINE_ID;
                        // Zero asks for deletion; the status rule for deleted lines is applied
                        // after the loop.
                        if (detail.EXPECTED_QTY == 0)
                        {
                            deleteLineIds.Add(exitDetail.LINE_ID);
                            continue;
                        }

                        if (exitDetail.RECEIPT_STATUS_SC > _detailCheckMaxStatus)
                        {
                            throw new BusinessException(String.Format("明细行{0},外部订单行号{1}状态超出允许修改状态",
                                exitDetail.LINE_ID, exitDetail.EXTERNAL_LINE_ID));
                        }

                        //当明细行的订单量修改时
                        if (detail.EXPECTED_QTY < exitDetail.EXPECTED_QTY)
                        {
                            if (detail.EXPECTED_QTY < CommonMethod.GetDecPlus(exitDetail.RECEIVED_QTY, exitDetail.REJECTED_QTY))
                            {
                                throw new BusinessException(String.Format("明细行{0},外部订单行号{1}{2},不能小于收货数量",
                                    exitDetail.LINE_ID, exitDetail.EXTERNAL_LINE_ID, C.R("EXPECTED_QTY")));
                            }
                        }

                        detail.ORIGINAL_QTY = detail.EXPECTED_QTY;
                        editDetails.Add(detail,
                            CommonMethod.GetDecReduce(detail.EXPECTED_QTY, exitDetail.EXPECTED_QTY));
                        hasMatchLineIds.Add(exitDetail.LINE_ID);

                    }
                }

                // The receipt service is initialised on this receipt before CreatedReceiptDetail
                // uses it.
                _receiptService = _unity.Resolve<IReceiptProcessService>();
                _receiptService.Init(receiptId);
                deleteLineIds.AddRange(lineIds.Except(hasMatchLineIds));

                //判断存在明细的状态不能删除
                foreach (var lineId in deleteLineIds)
                {
                    var orderDetail = details.First(n => n.LINE_ID == lineId);
                    // Receipt lines can be deleted only while New; there is no stockup condition
                    // here.
                    if (orderDetail.RECEIPT_STATUS_SC != ReceiptStatus.New)
                    {
                        throw new BusinessException(String.Format("明细行{0},外部订单行号{1},非开放不允许删除",
                            orderDetail.LINE_ID, orderDetail.EXTERNAL_LINE_ID));
                    }
                }


                // Same sequence as the shipping update, except that the header total is adjusted
                // in SQL inside UpdateReceiptDetail.
                UpdateReceipt();
                DeleteReceiptDetail(deleteLineIds);
                CreatedReceiptDetail(addDetails);
                UpdateReceiptDetail(editDetails, details);
                // The callback given to Commit opens a child container for the warehouse,
                // re-initialises the receipt service, and calls Repair. It then calls ResetCommit
                // and Commit on that scope's own unit of work, and queues an event-log message
                // through ScopedTask.
                this.Commit(() =>
                {
                    using (var scope = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(_unity)))
                    {
                        //加载订单
                        scope.Resolve<CacheShippingOrderRelatedData>();
                        var unitOfWorkWrap = scope.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                        _receiptService = scope.Resolve<IReceiptProcessService>();
                        _receiptService.Init(receiptId);
                        _receiptService.Repair();

                        unitOfWorkWrap.ResetCommit();
                        unitOfWorkWrap.Commit();
                    }

                    ScopedTask.Run(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
                    });
                });
            }

            return receiptId;
        }

        /// <summary>
        /// Fails when a listed name is not a property. Example: ["EXTERNAL_ORDER_ID","FOO"] gives 1
        /// matching property against 2 distinct names, so it throws; repeated names pass because of
        /// Distinct.
        /// </summary>
        void CheckShippingOrderUniqueOrderFields(List<PropertyInfo> orderProperties)
        {
            if (orderProperties.Where(n => _uniqueOrderFields.Contains(n.Name)).Count() !=
                _uniqueOrderFields.Distinct().Count())
            {
                throw new BusinessException("unique Order Fields,param error");
            }
        }

        /// <summary>
        /// Same name check, applied to the unique detail fields.
        /// </summary>
        void CheckShippingOrderDetailUniqueOrderFields(List<PropertyInfo> orderProperties)
        {
            if (orderProperties.Where(n => _uniqueDetailFields.Contains(n.Name)).Count() !=
                _uniqueDetailFields.Distinct().Count())
            {
                throw new BusinessException("unique Order Detail Fields,param error");
            }
        }

        /// <summary>
        /// Builds an equality filter from the incoming detail's non-empty unique fields and applies
        /// it to the stored view rows. More than one match throws with the matches as JSON;
        /// otherwise returns the match or null, which means a new line.
        /// </summary>
        private v_shipping_detail_list GetExistOrderDetail(ShippingOrderDetailEditDTO detail,
            List<PropertyInfo> detailProperties, List<v_shipping_detail_list> details)
        {
            var matchProperties = detailProperties.Where(p => _uniqueDetailFields.Contains(p.Name)).ToList();
            DefaultLambdaExpression<v_shipping_detail_list> whereExpression =
                new DefaultLambdaExpression<v_shipping_detail_list>();
            foreach (var property in matchProperties)
            {
                var value = property.GetValue(detail);
                if (value != null && !value.ToString().CheckIsNull())
                {
                    whereExpression.Append(property.Name, value);
                }
            }

            //响应式去匹配的
            var exitst = details.AsQueryable().Where(whereExpression.GetExpression()).ToList();
            if (exitst != null && exitst.Count > 1)
            {
                throw new BusinessException("明细唯一匹配多条明细，" + exitst.JsonSerializer());
            }

            return exitst.FirstOrDefault();
        }

        /// <summary>
        /// Defaults ORDER_FROM_SC to "FromEdi" when empty, forces the status to New, and returns
        /// the id that CreateOrder gives back.
        /// </summary>
        private string CreatedShippingOrder()
        {
       
            if (_order.ORDER_FROM_SC.IsNullOrEmpty())
            {
                _order.ORDER_FROM_SC = "FromEdi";
            }
            _order.ORDER_STATUS_SC = OrderStatus.New.ToString();
            return _orderService.CreateOrder(_order);
        }

        /// <summary>
        /// 查询唯一键对应的订单
        /// </summary>
        /// <param name="orderProperties"></param>
        /// <returns></returns>
        private v_shipping_list GetExistOrder(List<PropertyInfo> orderProperties)
        {
            var names = orderProperties.Select(p => p.Name).ToList();
            var matchProperties = orderProperties.Where(p => _uniqueOrderFields.Contains(p.Name)).ToList();
            DefaultLambdaExpression<v_shipping_list> whereExpression =
                new DefaultLambdaExpression<v_shipping_list>(p => p.ORDER_STATUS_SC != CommonStatus.Cancelled);
            foreach (var property in matchProperties)
            {
                var value = property.GetValue(_order);
                if (value != null && !value.ToString().CheckIsNull())
                {
                    whereExpression.Append(property.Name, value);
                }
            }

            //响应式去匹配的

            var exitst = _repo.GetQueryableByQuery(whereExpression.GetExpression(), true).ToList();
            if (exitst != null && exitst.Count > 1)
            {
                throw new BusinessException("主单唯一匹配多条数据，" + exitst.JsonSerializer());
            }

            return exitst.FirstOrDefault();
        }

        /// <summary>
        /// Compares the incoming header with the cached stored order. The order type is always
        /// compared; statuses are compared only when supplied; totals are compared only when
        /// CheckDecimalValue is true, so an incoming TOTAL_ORDER_QTY of 0 or null is ignored.
        /// </summary>
        void CheckOrderCannotEditField()
        {
            shipping_order order = _shippingRelatedData.GetOrder();
            if (order.ORDER_TYPE_SC != _order.ORDER_TYPE_SC)
            {
                throw new BusinessException($"{C.R("ORDER_TYPE_SC")} 不能修改");
            }

            if (!_order.ORDER_STATUS_SC.IsNullOrEmpty() && order.ORDER_STATUS_SC.ToString() != _order.ORDER_STATUS_SC)
            {
                throw new BusinessException($"{C.R("ORDER_STATUS_SC")} 不能修改");
            }

            if (!_order.STOCKUP_STATUS_SC.IsNullOrEmpty() &&
                order.STOCKUP_STATUS_SC.ToString() != _order.STOCKUP_STATUS_SC)
            {
                throw new BusinessException($"{C.R("STOCKUP_STATUS_SC")} 不能修改");
            }

            if (CheckDecimalValue(_order.TOTAL_ORIGINAL_QTY) && order.TOTAL_ORIGINAL_QTY != _order.TOTAL_ORIGINAL_QTY
                || CheckDecimalValue(_order.TOTAL_ORDER_QTY) && order.TOTAL_ORDER_QTY != _order.TOTAL_ORDER_QTY
                || CheckDecimalValue(_order.TOTAL_PREALLOCATED_QTY) &&
                order.TOTAL_PREALLOCATED_QTY != _order.TOTAL_PREALLOCATED_QTY
                || CheckDecimalValue(_order.TOTAL_ALLOCATED_QTY) &&
                order.TOTAL_ALLOCATED_QTY != _order.TOTAL_ALLOCATED_QTY
                || CheckDecimalValue(_order.TOTAL_PICKED_QTY) && order.TOTAL_PICKED_QTY != _order.TOTAL_PICKED_QTY
                || CheckDecimalValue(_order.TOTAL_SHIPPED_QTY) && order.TOTAL_SHIPPED_QTY != _order.TOTAL_SHIPPED_QTY
                || CheckDecimalValue(_order.TOTAL_REVIEWED_QTY) && order.TOTAL_REVIEWED_QTY != _order.TOTAL_REVIEWED_QTY
                || CheckDecimalValue(_order.TOTAL_STOCKUP_QTY) && order.TOTAL_STOCKUP_QTY != _order.TOTAL_STOCKUP_QTY
                || CheckDecimalValue(_order.SKU_COUNT) && order.SKU_COUNT != _order.SKU_COUNT)
            {
                throw new BusinessException("订单数量相关字段不能修改");
            }
        }

        /// <summary>
        /// True only for a non-null, non-zero value, which is how an unset quantity is told apart
        /// from a real one.
        /// </summary>
        bool CheckDecimalValue(decimal? value)
        {
            if(value.HasValue)
                return value != 0;
            return false;
        }
        /// <summary>
        /// After the edit checks, copies incoming fields into the cached order, transport, trade
        /// partner and udf entities. The fields are those GetValueIsNotNullFields returns for each
        /// entity type, with SHIPPING_ORDER_ID excluded so the key is never overwritten.
        /// </summary>
        void UpdateMianOrder()
        {
            CheckOrderCannotEditField();

            //修改订单信息
            var orderId = _order.SHIPPING_ORDER_ID;

            var cells =
                _order.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_order>(new[] { nameof(shipping_order.SHIPPING_ORDER_ID) });
            if (cells.Any())
            {
                _shippingRelatedData.GetOrder().Extend(_order, includeFields: cells.ToArray()); //少一个网关信息
            }

            var cellTransports =
                _order.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_transport>(new[] { nameof(shipping_order.SHIPPING_ORDER_ID) });
            if (cellTransports.Any())
            {
                _shippingRelatedData.GetTransport().Extend(_order, includeFields: cellTransports.ToArray());
            }

            var cellPartners =
                _order.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_trade_partner>(new[] { nameof(shipping_order.SHIPPING_ORDER_ID) });
            if (cellPartners.Any())
            {
                _shippingRelatedData.GetParter().Extend(_order, includeFields: cellPartners.ToArray());
            }


            var cellUdfs =
                _order.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_udf>(new[] { nameof(shipping_order.SHIPPING_ORDER_ID) });
            if (cellUdfs.Any())
            {
                _shippingRelatedData.GetUdf().Extend(_order, includeFields: cellUdfs.ToArray());

            }
        }

        /// <summary>
        /// For each edited line, finds the stored detail by LINE_ID (it must exist, or First
        /// throws) and copies the chosen fields into it, then does the same for the cached lot and
        /// udf rows of that line.
        /// </summary>
        void UpdateDetail(List<ShippingOrderDetailEditDTO> datas, List<shipping_order_detail> orderDetils)
        {
            var skus = datas.Select(s => s.SKU_ID).Distinct().ToList();
            var orderId = _shippingRelatedData.OrderId;
            var details = _shippingRelatedData.GetDetailLots();
            var udfs = _shippingRelatedData.GetDetailUdfs();
            foreach (var item in datas)
            {
                var lineId = item.LINE_ID;
                var orderDetail = orderDetils.First(n => n.LINE_ID == item.LINE_ID);

                //订单主表
                var fields = item.GetValueIsNotNullFields<ShippingOrderDetailEditDTO, shipping_order_detail>(
                    new[] { nameof(shipping_order_detail.SHIPPING_ORDER_ID), nameof(shipping_order_detail.LINE_ID) });
                // The quantity fields are added explicitly whenever they differ, so the new
                // quantities are copied whatever GetValueIsNotNullFields returned.
                if (orderDetail.ORDER_QTY != item.ORDER_QTY)
                {
                    fields.Add(nameof(shipping_order_detail.ORDER_QTY));
                }

                if (orderDetail.ORIGINAL_QTY != item.ORIGINAL_QTY)
                {
                    fields.Add(nameof(shipping_order_detail.ORIGINAL_QTY));
                }

                if (fields.Any())
                {
                    orderDetail.Extend(item, includeFields: fields.ToArray());
                }


                var fieldlots =
                    item.GetValueIsNotNullFields<ShippingOrderDetailEditDTO, shipping_detail_lot>(new[]
                        { nameof(shipping_detail_lot.SHIPPING_ORDER_ID), nameof(shipping_detail_lot.LINE_ID) });
                if (fieldlots.Any())
                {
                    details.FirstOrDefault(n => n.LINE_ID == lineId).Extend(item, includeFields: fieldlots.ToArray());
                }


                var fieldudfs =
                    item.GetValueIsNotNullFields<ShippingOrderDetailEditDTO, shipping_detail_udf>(new[]
                        { nameof(shipping_detail_udf.SHIPPING_ORDER_ID), nameof(shipping_detail_udf.LINE_ID) });
                if (fieldudfs.Any())
                {
                    udfs.FirstOrDefault(n => n.LINE_ID == lineId)
                        .Extend(item, includeFields: fieldudfs.ToArray());
                }

                LogEx.LogInfo($"订单：{orderId},行号：{lineId}，更新订单量：{orderDetail.ORDER_QTY}，{item.ORDER_QTY}");
            }
        }

        /// <summary>
        /// An empty list does nothing. Otherwise the order service is told not to check the order
        /// status for this operation before it creates the lines.
        /// </summary>
        void CreatedDetail(List<ShippingOrderDetailEditDTO> addDetails)
        {
            if (!addDetails.Any())
            {
                return;
            }

            //设置订单明细操作为不过滤订单状态
            _orderService.SetOrderDetailOperation(new OrderDetailCreateOperation() { IsNoCheckOrderStatus = true });
            _orderService.CreateOrderDetailsNew(addDetails);
        }

        void DeleteDetail(List<decimal> deleteLineIds)
        {
            if (!deleteLineIds.Any())
            {
                return;
            }

            var orderId = _shippingRelatedData.OrderId;
            var qty = _shippingRelatedData.GetAllDetails().Where(n => deleteLineIds.Contains(n.LINE_ID)).Sum(n => n.ORDER_QTY);
            var deletedTableDetailSql = "DELETE FROM @TABLENAME" + $" WHERE SHIPPING_ORDER_ID = '{EscapeSqlLiteral(orderId)}' AND LINE_ID IN ('{String.Join("','", deleteLineIds)}'); ";
            List<String> deleteTableNames = new List<string>();
            deleteTableNames.Add("SHIPPING_DETAIL_UDF");
            deleteTableNames.Add("SHIPPING_DETAIL_LOT");
            deleteTableNames.Add("SHIPPING_ORDER_DETAIL");
            foreach (string tableName in deleteTableNames)
            {
                // Each table name replaces the @TABLENAME placeholder in the same template, so all
                // three deletes use one condition.
                UnitOfWorkWrap.ExecuteBeforeSqlRaw(deletedTableDetailSql.Replace("@TABLENAME", tableName));
            }
            var sql = $"UPDATE SHIPPING_ORDER SET TOTAL_ORDER_QTY= TOTAL_ORDER_QTY - {qty} WHERE SHIPPING_ORDER_ID = '{EscapeSqlLiteral(orderId)}'; ";

            UnitOfWorkWrap.ExecuteSqlRaw(sql);
            LogEx.LogInfo($"订单：{orderId},行号：{String.Join(",", deleteLineIds)}，删除订单明细");
        }

        /// <summary>
        /// Doubles backslashes and single quotes before the value is placed in a quoted SQL
        /// literal; a null input gives null. Example: O'1 becomes O''1.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        #endregion

        #region 创建Receipt

        /// <summary>
        /// The receipt type is always compared; the status is compared only when supplied; the
        /// totals and SKU_COUNT are compared only when the incoming value differs from its type's
        /// default.
        /// </summary>
        void CheckReceiptCannotEditField()
        {
            var order = _receiptRelatedData.GetOrder();
            if (order.RECEIPT_TYPE_SC != _receipt.RECEIPT_TYPE_SC)
            {
                throw new BusinessException($"{C.R("RECEIPT_TYPE_SC")} 不能修改");
            }

            if (!_receipt.RECEIPT_STATUS_SC.IsNullOrEmpty() &&
                order.RECEIPT_STATUS_SC.ToString() != _receipt.RECEIPT_STATUS_SC)
            {
                throw new BusinessException($"{C.R("RECEIPT_STATUS_SC")} 不能修改");
            }

            if (_receipt.TOTAL_EXPECTED_QTY != default && order.TOTAL_EXPECTED_QTY != _receipt.TOTAL_EXPECTED_QTY
                || _receipt.TOTAL_RECEIVED_QTY != default && order.TOTAL_RECEIVED_QTY != _receipt.TOTAL_RECEIVED_QTY
                || _receipt.TOTAL_REJECTED_QTY != default && order.TOTAL_REJECTED_QTY != _receipt.TOTAL_REJECTED_QTY
                || _receipt.TOTAL_PUTAWAY_QTY != default && order.TOTAL_PUTAWAY_QTY != _receipt.TOTAL_PUTAWAY_QTY
                || _receipt.SKU_COUNT != default && order.SKU_COUNT != _receipt.SKU_COUNT)
            {
                throw new BusinessException("订单数量相关字段不能修改");
            }
        }

        /// <summary>
        /// 查询唯一键对应的订单
        /// </summary>
        /// <param name="orderProperties"></param>
        /// <returns></returns>
        private v_receipt_list GetExistReceipt(List<PropertyInfo> orderProperties)
        {
            var names = orderProperties.Select(p => p.Name).ToList();
            var matchProperties = orderProperties.Where(p => _uniqueOrderFields.Contains(p.Name)).ToList();
            DefaultLambdaExpression<v_receipt_list> whereExpression =
                new DefaultLambdaExpression<v_receipt_list>(p => p.RECEIPT_STATUS_SC != CommonStatus.Cancelled);
            foreach (var property in matchProperties)
            {
                var value = property.GetValue(_receipt);
                if (value != null && !value.ToString().CheckIsNull())
                {
                    whereExpression.Append(property.Name, value);
                }
            }

            //响应式去匹配的

            var exitst = _repo.GetQueryableByQuery(whereExpression.GetExpression(), true).ToList();
            if (exitst != null && exitst.Count > 1)
            {
                throw new BusinessException("主单唯一匹配多条数据，" + exitst.JsonSerializer());
            }

            return exitst.FirstOrDefault();
        }

        /// <summary>
        /// Receipt counterpart of GetExistOrderDetail, matching incoming lines against the stored
        /// receipt view rows.
        /// </summary>
        private v_receipt_detail_list GetExistReceiptDetail(ReceiptDetailEditDTO detail,
            List<PropertyInfo> detailProperties, List<v_receipt_detail_list> details)
        {
            var matchProperties = detailProperties.Where(p => _uniqueDetailFields.Contains(p.Name)).ToList();
            DefaultLambdaExpression<v_receipt_detail_list> whereExpression =
                new DefaultLambdaExpression<v_receipt_detail_list>();
            foreach (var property in matchProperties)
            {
                var value = property.GetValue(detail);
                if (value != null && !value.ToString().CheckIsNull())
                {
                    whereExpression.Append(property.Name, value);
                }
            }

            //响应式去匹配的
            var exitst = details.AsQueryable().Where(whereExpression.GetExpression()).ToList();
            if (exitst != null && exitst.Count > 1)
            {
                throw new BusinessException("明细唯一匹配多条明细，" + exitst.JsonSerializer());
            }

            return exitst.FirstOrDefault();
        }

        /// <summary>
        /// Runs CheckReceiptCannotEditField, then copies the non-null incoming fields into the
        /// cached receipt, transport, partner and udf entities, keeping RECEIPT_ID out.
        /// </summary>
        void UpdateReceipt()
        {
            CheckReceiptCannotEditField();

            var receiptId = _receipt.RECEIPT_ID;
            var cells =
                _receipt.GetValueIsNotNullFields<ReceiptEditDTO, receipt>(new[]
                    { nameof(receipt.RECEIPT_ID) });
            if (cells.Any())
            {
                _receiptRelatedData.GetOrder().Extend(_receipt, includeFields: cells.ToArray()); //少一个网关信息
            }

            var cellTransports =
                _receipt.GetValueIsNotNullFields<ReceiptEditDTO, receipt_transport>(new[]
                    { nameof(receipt.RECEIPT_ID) });
            if (cellTransports.Any())
            {
                _receiptRelatedData.GetTransports().Extend(_receipt, includeFields: cellTransports.ToArray());
            }

            var cellPartners =
                _receipt.GetValueIsNotNullFields<ReceiptEditDTO, receipt_trade_partner>(new[]
                    { nameof(receipt_transport.RECEIPT_ID) });
            if (cellPartners.Any())
            {
                _receiptRelatedData.GetPartner().Extend(_receipt, includeFields: cellPartners.ToArray());
            }


            var cellUdfs =
                _receipt.GetValueIsNotNullFields<ReceiptEditDTO, receipt_udf>(new[] { nameof(receipt.RECEIPT_ID) });
            if (cellUdfs.Any())
            {
                _receiptRelatedData.GetUdf().Extend(_receipt, includeFields: cellUdfs.ToArray());
            }
        }



        /// <summary>
        /// Copies edited fields into the stored receipt lines and their lot and udf rows, like
        /// UpdateDetail. It then applies the summed edit values to TOTAL_EXPECTED_QTY with SQL
        /// instead of changing the cached header.
        /// </summary>
        void UpdateReceiptDetail(Dictionary<ReceiptDetailEditDTO, decimal> editDetails,
            List<receipt_detail> orderDetails)
        {
            var orderId = _receiptRelatedData.OrderId;
            var details = _receiptRelatedData.GetDetailLots();
            var udfs = _receiptRelatedData.GetDetailUdfs();
            foreach (var kp in editDetails)
            {
                var item = kp.Key;
                var lineId = item.LINE_ID;
                var orderDetail = orderDetails.First(n => n.LINE_ID == lineId);
                //订单主表
                var fields = item.GetValueIsNotNullFields<ReceiptDetailEditDTO, receipt_detail>(
                    new[] { nameof(receipt_detail.RECEIPT_ID), nameof(receipt_detail.LINE_ID) });
                // EXPECTED_QTY and ORIGINAL_QTY are added whenever they differ, so the quantity
                // change is always copied.
                if (orderDetail.EXPECTED_QTY != item.EXPECTED_QTY)
                {
                    fields.Add(nameof(receipt_detail.EXPECTED_QTY));
                }

                if (orderDetail.ORIGINAL_QTY != item.ORIGINAL_QTY)
                {
                    fields.Add(nameof(receipt_detail.ORIGINAL_QTY));
                }

                if (fields.Any())
                {
                    orderDetail.Extend(item, includeFields: fields.ToArray());
                }

                var fieldlots =
                    item.GetValueIsNotNullFields<ReceiptDetailEditDTO, receipt_detail_lot>(new[]
                        { nameof(receipt_detail_lot.RECEIPT_ID), nameof(receipt_detail_lot.LINE_ID) });
                if (fieldlots.Any())
                {
                    details.FirstOrDefault(n => n.LINE_ID == lineId).Extend(item, includeFields: fieldlots.ToArray());
                }


                var fieldudfs =
                    item.GetValueIsNotNullFields<ReceiptDetailEditDTO, receipt_detail_udf>(new[]
                        { nameof(receipt_detail_udf.RECEIPT_ID), nameof(receipt_detail_udf.LINE_ID) });
                if (fieldudfs.Any())
                {
                    udfs.FirstOrDefault(n => n.LINE_ID == lineId)
                        .Extend(item, includeFields: fieldudfs.ToArray());
                }

                LogEx.LogInfo($"订单：{orderId},行号：{lineId}，更新订单量：{orderDetail.EXPECTED_QTY}，{item.EXPECTED_QTY}");
            }

            var qty = editDetails.Sum(n => n.Value);
            // The summed value is added to the stored total; the receipt id is escaped before it
            // goes into the literal.
            var sql = $"UPDATE RECEIPT SET TOTAL_EXPECTED_QTY= TOTAL_EXPECTED_QTY + {qty} WHERE RECEIPT_ID = '{EscapeSqlLiteral(orderId)}'; ";
            UnitOfWorkWrap.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Relies on _receiptService having been initialised on the current receipt earlier in
        /// SaveReceipt.
        /// </summary>
        void CreatedReceiptDetail(List<ReceiptDetailEditDTO> addDetails)
        {
            if (!addDetails.Any())
            {
                return;
            }

            _receiptService.CreateDetail(addDetails);
        }

        /// <summary>
        /// Sums EXPECTED_QTY of the deleted lines and runs the DELETE template on the receipt udf,
        /// lot and detail tables in that order. It then reduces TOTAL_EXPECTED_QTY by that sum; an
        /// empty list does nothing.
        /// </summary>
        void DeleteReceiptDetail(List<decimal> deleteLineIds)
        {
            if (!deleteLineIds.Any())
            {
                return;
            }

            var orderId = _receiptRelatedData.OrderId;
            var qty = _receiptRelatedData.GetDetails().Where(n => deleteLineIds.Contains(n.LINE_ID))
                .Sum(n => n.EXPECTED_QTY);
            var deletedTableDetailSql = "DELETE FROM @TABLENAME" + $" WHERE RECEIPT_ID = '{EscapeSqlLiteral(orderId)}' AND LINE_ID IN ('{String.Join("','", deleteLineIds)}'); ";
            List<String> deleteTableNames = new List<string>();
            deleteTableNames.Add("RECEIPT_DETAIL_UDF");
            deleteTableNames.Add("RECEIPT_DETAIL_LOT");
            deleteTableNames.Add("RECEIPT_DETAIL");
            foreach (string tableName in deleteTableNames)
            {
                UnitOfWorkWrap.ExecuteBeforeSqlRaw(deletedTableDetailSql.Replace("@TABLENAME", tableName));
            }
            var sql = $"UPDATE RECEIPT SET TOTAL_EXPECTED_QTY= TOTAL_EXPECTED_QTY - {qty} WHERE RECEIPT_ID = '{EscapeSqlLiteral(orderId)}'; ";

            UnitOfWorkWrap.ExecuteSqlRaw(sql);
            LogEx.LogInfo($"订单：{orderId},行号：{String.Join(",", deleteLineIds)}，删除订单明细");
        }

        #endregion
    }
}
