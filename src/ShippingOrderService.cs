/*
 * Holds the per-order state and checks used to create or change a shipping order. `_processOrder`
 * is the incoming order DTO and is read by nearly every member, so it must be set before any check
 * runs. `SetOrder` fills `_existOrder`, and `CheckOrderExist` and `CheckOrderNoExist` depend on
 * it, so it must run before either of them. `OrderDetails` and the login user and session values
 * are loaded once on first use and then kept, so they reflect the state at that first read. Checks
 * report a failed rule by throwing `BusinessException`, and `Commit` writes through
 * `_unitOfWorkWrap` only when auto-commit has been turned on.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Nest;
using Dapper;
using AutoMapper;
using Quantum.FrameWorkCore.CacheProvider;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataAccessProvider;
using Quantum.FrameWorkCore.DataAccessProvider.Provider;
using Quantum.FrameWorkCore.DataAccessProvider.Sql;
using Quantum.FrameWorkCore.DataProviderEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExpressionProvider;
using Quantum.FrameWorkCore.ExpressionProvider.SqlParse;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.ProjectInfo;
using Quantum.FrameWorkCore.Message;
using Quantum.FrameWorkCore.Queue;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Execution;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound;
using SCM.TMS7.DTO.Query;
using SCM.CloudWork.DTO.Postal.RM;
using SCM.WMS7.Service.Common.Query;
using SCM.WMS7.DTO.View.Outbound;
using SCM.WebApi.ApiConfig;
using SCM.FTP;
using System.Transactions;
using Quantum.FrameWorkCore.Queue.RabbitMQ;
using SCM.CloudWork.DTO.Postal.TiaoMa;
using SCM.WMS7.Service.Common.Cache;
using SCM.Message.Enums;
using SCM.WMS7.Service;
using SCM.WMS7.DTO.Job.JobView;
using SCM.WMS7.DTO.Edit.OutBound;
using SCM.CloudWork.IService.Postal;
using SCM.WMS7.DTO.Job.Quartz.Application;
using SCM.CloudWork.Service.Postal;
using SCM.CloudWork.Service.ExecutorService;
using WMS7.ExecutorService.IService;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.CloudWork.DTO.Params.BasicSetting.Wave;
using SCM.WFM.DTO.View.Wave;
using System.IO.Compression;
using System.Reflection.Metadata;
using SCM.WMS7.Service.IService.Inbound;
using SCM.Message.IService;
using SCM.WMS7.Model.EditModels;
using SCM.Configration;
using WMS7.ExecutorService.Service;
using Quantum.FrameWorkCore.Queue.RabbitMQ.Model;
using SCM.WMS7.DTO.Mapping;
using SCM.WMS7.DTO.Edit.Peripherals;
using SCM.CloudWork.DTO.Params.BasicSetting.Delivery;
using SCM.CloudWork.IService.Basic;
using SCM.WMS7.DTO.Job.BaseInfoView;
using SCM.CloudWork.DTO.Params.Outbound.Delivery;
using SCM.WMS7.DTO.NotUsed;
using System.Data;
using SCM.WMS7.Service.IService.BaseService;

using Quantum.FrameWorkCore.Reflection;

using dto_ofs = SCM.WMS7.DTO.Edit.OutBound.shipping_order_FormProcedures;
using dto_offd = SCM.WMS7.DTO.Edit.OutBound.shipping_order_FormProcedures_Detail;
using dto_ofsn = SCM.WMS7.DTO.Edit.OutBound.shipping_order_FormProcedures_Note;
using dto_sn = SCM.WMS7.DTO.Edit.OutBound.shipping_note;
using Quantum.FrameWorkCore.Rule.Model;
using Quantum.FrameWorkCore.Extension;

namespace SCM.WMS7.Service
{
    public partial class ShippingOrderService : IShippingOrderService
    {
        #region 属性&构造方法
        /// <summary>
        /// Work context handed to the common-method helpers when they filter owner settings and
        /// build waybill numbers.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;
        private SCM.WMS7.Service.BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository behind every lookup here: the order header in `SetOrder`, the stored detail
        /// lines in `OrderDetails`, and duplicate outbound ids in `CheckOutboundId`.
        /// </summary>
        private SCM.WMS7.Service.Common.EFEx.WMSCrudRepository _crud;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Incoming order being processed. Its `SHIPPING_ORDER_ID`, `SKU_OWNER_ID`, `ORDER_TYPE_SC`
        /// and `ORDER_FROM_SC` drive the lookups and checks.
        /// </summary>
        private ShippingOrderEditDTO _processOrder;
        /// <summary>
        /// Stored order found by `SetOrder`. It stays null when the id is empty or no row matches.
        /// </summary>
        private v_shipping_list _existOrder;
        private string _uniqueKey;

        private OrderCreateOperation _opera;
        /// <summary>
        /// Created on first read only if nothing was injected through `SetOperation`. Injecting
        /// null makes the next read create a new instance.
        /// </summary>
        private OrderCreateOperation CreateOperation
        {
            get
            {
                if (_opera == null)
                {
                    _opera = new OrderCreateOperation();
                }
                return _opera;
            }
        }

        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Cached after the first non-null result. If `GetLoginUser` returns null, each read asks
        /// the user context again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if(_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private string _ssid;
        /// <summary>
        /// Same caching as `LoginUser`: the session id is fetched once, then reused for the life of
        /// this instance.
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

        private CacheOwnerInfo _ownerInfo;
        private OutboundCommonMethod _commonMethod;
        /// <summary>
        /// Backing cache for `OrderDetails`. Null means not loaded yet.
        /// </summary>
        private List<v_shipping_detail_list> _existOrderDetails;
        private ISkuPackService skuPackService;
        private Common.Cache.CacheSysSetting _cacheSysSetting;
        private SCM.WMS7.Service.Common.Processor.DataDefaultRule.DataDefaultRuleOutboundDetailProcessor _dataDefaultOutboundDetailProcessor;
        /// <summary>
        /// Highest `LINE_ID` among the stored details, set by `SetMaxOrderLineId`. It keeps its
        /// previous value, 0 by default, when the order has no details.
        /// </summary>
        private decimal _maxLineId;
        /// <summary>
        /// Starting line id supplied from outside through `SetInitMaxLineId`.
        /// </summary>
        private decimal _initMaxLineId;
        private OutboundInfoService _outboundInfoService;
        #endregion

        #region 公共方法

        private UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// `DateTime.MinValue` marks the value as not yet set.
        /// </summary>
        private DateTime _sDate = DateTime.MinValue;

        private Dictionary<string, SCM.WMS7.Model.Models.vendor> _dicVendorList;

        private v_shipping_list _vorder;

        private CacheShippingOrderRelatedData _shippingRelatedData;
        private CacheParterData _cacheParterData;
        /// <summary>
        /// 判断是否为正向单据
        /// </summary>
        private bool isForward = true;

        private shipping_order_detail detail;

        private ShippingOrderOptions orderOptions;

        protected CacheShippingOrderRelatedData relatedData;

        private OrderDetailCreateOperation operation;

        private List<shipping_order_detail> shippingOrderDetails;

        private List<shipping_detail_lot> shippingDetailLots;

        private bool isNonRefreshRelatedData;

        private Dictionary<string, decimal?> _invSkuGroup;

        private Dictionary<string, decimal?> _detailSkuGroup;

        /// <summary>
        /// Decides whether `Commit` does anything at all.
        /// </summary>
        public void SetIsAutoCommit(bool isAutoCommit)
        {
            this._isAutoCommit = isAutoCommit;
        }

        public void SetOptions(Common.Processor.ShippingOrderOptions options)
        {
            orderOptions = options;
        }

        /// <summary>
        /// With auto-commit off, this returns without writing and without running `CompleteAction`.
        /// When on, `ResetCommit` runs before `Commit`, and the callback fires only after `Commit`
        /// returns, so it is skipped if `Commit` throws.
        /// </summary>
        public void Commit()
        {
            if (_isAutoCommit)
            {
                this._unitOfWorkWrap.ResetCommit();
                this._unitOfWorkWrap.Commit();

                if(CompleteAction != null)
                {
                    CompleteAction();
                }
            }
        }

        /// <summary>
        /// Optional callback run after a successful auto-commit.
        /// </summary>
        public Action CompleteAction { get; set; }

        /// <summary>
        /// Stored detail lines of the current order, queried by `SHIPPING_ORDER_ID` on first
        /// access. Later changes to that id do not reload the list.
        /// </summary>
        public List<v_shipping_detail_list> OrderDetails
        {
            get
            {
                if (this._existOrderDetails == null)
                {
                    // Reads `_processOrder.SHIPPING_ORDER_ID`, so `_processOrder` must be set
                    // before the first access.
                    this._existOrderDetails = this._crud.GetByQuery<SCM.WMS7.Model.Models.v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == this._processOrder.SHIPPING_ORDER_ID, true, false);
                }
                return this._existOrderDetails;
            }
        }

        /// <summary>
        /// Example: stored lines with `LINE_ID` 1, 2 and 5 set `_maxLineId` to 5. With no lines the
        /// field is left as it was.
        /// </summary>
        private void SetMaxOrderLineId()
        {
            if (this.OrderDetails.Any())
            {
                this._maxLineId = this.OrderDetails.Max(n => n.LINE_ID);
            }
        }

        public void SetInitMaxLineId(decimal initMaxLineId)
        {
            this._initMaxLineId = initMaxLineId;
        }

        public void SetOperation(OrderCreateOperation opera)
        {
            this._opera = opera;
        }
        #endregion

        #region 执行相关

        /// <summary>
        /// 检查单据是否存在
        /// </summary>
        private void CheckOrderExist() 
        {
            // Fails when `SetOrder` found a stored order, and the message names that order's id.
            // Call `SetOrder` first, or `_existOrder` may be null and the check passes.
            if (this._existOrder != null) 
            {
                throw new BusinessException("" + C.R(string.Format(C.R("OutboundInfoService_000010"), this._existOrder.SHIPPING_ORDER_ID)));
            }
        }

        /// <summary>
        /// 检查单据是否存在
        /// </summary>
        private void CheckOrderNoExist()
        {
            // Opposite of `CheckOrderExist`: fails when no stored order was found. The message
            // uses `EXTERNAL_ORDER_ID`, not the shipping order id.
            if (this._existOrder == null)
            {
                throw new BusinessException("" + C.R(string.Format(C.R("OutboundInfoService_000010"), this._processOrder.EXTERNAL_ORDER_ID)));
            }
        }

        /// <summary>
        /// An empty or null `SHIPPING_ORDER_ID` skips the lookup and leaves `_existOrder`
        /// unchanged.
        /// </summary>
        private void SetOrder() 
        {
            if (!string.IsNullOrEmpty(this._processOrder.SHIPPING_ORDER_ID))
            {
                this._existOrder = this._crud.GetByID<v_shipping_list>(this._processOrder.SHIPPING_ORDER_ID);
            }
        }

        private void CheckOwnerOpSetting(owner_op_setting ownerOpSettingmodel) 
        {
            // A null setting comes from `BuildOwnerOpSetting` when the SKU owner has no active
            // setting for this order type.
            if (ownerOpSettingmodel == null)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + this._processOrder.OWNER_ID + ",[" + this._processOrder.ORDER_TYPE_SC + "]" + C.R("OutboundInfoService_000012"));
            }

            // Each flag blocks one order source: `IS_MANUL`/`FromManual`, `IS_SO`/`FromSo`,
            // `IS_OMS`/`FromOms`, `IS_EDI`/`FromEdi`, `IS_IMPORT`/`FromImport`. Matches are exact
            // and case-sensitive, so a null flag, or any value other than `"N"`, lets the order
            // through.
            if ("N" == ownerOpSettingmodel.IS_MANUL && "FromManual" == this._processOrder.ORDER_FROM_SC) 
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + this._processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") +":" + this._processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000013"));
            }

            if ("N" == ownerOpSettingmodel.IS_SO && "FromSo" == this._processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + this._processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + this._processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "SO");
            }
            if ("N" == ownerOpSettingmodel.IS_OMS && "FromOms" == this._processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + this._processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + this._processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "OMS");
            }

            if ("N" == ownerOpSettingmodel.IS_EDI && "FromEdi" == this._processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + this._processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + this._processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + C.R("OutboundInfoService_000015"));
            }


            if ("N" == ownerOpSettingmodel.IS_IMPORT && "FromImport" == this._processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + this._processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + this._processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000016"));
            }

            // The chosen setting must also appear in the SKU owner's own setting list, matched by
            // `OOPS_GUID`.
            if (!this._ownerInfo.GetOwnerOpSettings(_processOrder.SKU_OWNER_ID).Any(d => d.OOPS_GUID == ownerOpSettingmodel.OOPS_GUID))
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + this._processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + this._processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000017"));
            }
            
        }

        /// <summary>
        /// 构造货主操作模式
        /// </summary>
        private owner_op_setting BuildOwnerOpSetting() 
        {
            // Keeps only the owner's settings for this order type that have `IS_ACTIVE` equal to
            // `"Y"`.
            List<owner_op_setting> oolist = this._ownerInfo.GetOwnerOpSettings(this._processOrder.SKU_OWNER_ID).Where(d => d.ORDER_TYPE_SC == _processOrder.ORDER_TYPE_SC && d.IS_ACTIVE.Equals("Y")).ToList();
            owner_op_setting ownerOpSettingModel = null;
            // With no candidates the filter is not called and null is returned, which makes
            // `CheckOwnerOpSetting` throw.
            if (oolist != null && oolist.Any())
            {
                ownerOpSettingModel = this._commonMethod.ReturnSettngFilter(this._unity, this._processOrder, oolist, null);
            }
            return ownerOpSettingModel;
        }

        private void CheckOutboundId()
        {
            // An empty outbound id is not checked for uniqueness.
            if (string.IsNullOrEmpty(this._processOrder.OUTBOUND_ID))
            {
                return;
            }
            // Any non-cancelled order with the same `OUTBOUND_ID` blocks this one. Cancelled
            // orders do not count.
            var v = this._crud.Get<shipping_order>(q => q.OUTBOUND_ID == this._processOrder.OUTBOUND_ID && q.ORDER_STATUS_SC != CommonStatus.Cancelled, false);

            if (v != null)
            {
                throw new BusinessException(C.R("OUTBOUND_ID") + "：" + this._processOrder.OUTBOUND_ID + C.R("OutboundInfoService_000011"));
            }
        }

        /// <summary>
        /// 生成运单号
        /// </summary>
        /// <param name="orderModel"></param>
        private void BuildWayBillNO(shipping_order orderModel) 
        {
            // Only the first generated number is used. If none comes back, `WAYBILL_NO` keeps its
            // current value.
            var waybillno = this._commonMethod.BuildWayBillNO(this._processOrder.CARRIER_ID, 1, "10", orderModel, this._whModel, this._unity)
                .FirstOrDefault();

            if (waybillno != null) 
            {
                orderModel.WAYBILL_NO = waybillno;
            }
        }

        /// <summary>
        /// 获取当前货主的系统配置的值，没有则返回空字符串
        /// </summary>
        /// <param name="sysId">配置码</param>
        /// <returns>返回配置的值，没有发空字符串</returns>
        public string GetSettingValue(string sysId) 
        {
            // Looked up for the SKU owner, not the order's `OWNER_ID`. A missing setting yields an
            // empty string rather than null.
            sys_setting sysModel = this._cacheSysSetting.GetSetting(this._processOrder.SKU_OWNER_ID, sysId, true);
            if (sysModel != null)
                return sysModel.VALUE;

            return string.Empty;
        }

        /// <summary>
        /// 获取系统配置的值，判断是否等于Y
        /// </summary>
        /// <param name="sysId">配置码</param>
        /// <returns>返回配置的值，等于Y放回true反之false</returns>
        public bool IsSettingSwitchOn(string sysId) 
        {
            // Exact, case-sensitive match. A missing setting gives an empty string and so false,
            // and `"y"` is also false.
            return "Y".Equals(this.GetSettingValue(sysId));
        }

        /// <summary>
        /// 判断单据明细中是否含有重复的SKU
        /// </summary>
        private void CheckRepeatSkuOrderDetail() 
        {
            //判断货主开关，是否允许重复SKU
            if (!this._cacheSysSetting.IsSettingSwitchOn("SYS-10084", this._processOrder.SKU_OWNER_ID))
            {
                // These duplicate checks run only when switch `SYS-10084` is on for the SKU owner.
                return;
            }

            var msg = new StringBuilder();
            // Counts lines per SKU. Example: lines for A, A and B give A→2 and B→1, so two
            // messages are added for A and none for B.
            var orderDetailInfo = this._processOrder.ShippingOrderDetailList.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Count());
            foreach (var skuItem in orderDetailInfo)
            {
                if (skuItem.Value > 1)
                {
                    var orderDetailList = this._processOrder.ShippingOrderDetailList.Where(n => n.SKU_ID == skuItem.Key);
                    foreach (var orderDetail in orderDetailList)
                    {
                        msg.Append(string.Format(C.R("OutboundInfoService_000043"), C.R("OutboundInfoService_000044"), skuItem.Key));
                    }
                }
            }

            // All duplicates are collected first and reported together in one exception.
            if (msg.Length > 0)
            {
                throw new BusinessException(msg.ToString());
            }
        }

        /// <summary>
        /// 判断系统中是否存在相同的SKU
        /// </summary>
        private void CheckRepeatSkuExist() 
        {
            //判断货主开关，是否允许重复SKU
            if (!this._cacheSysSetting.IsSettingSwitchOn("SYS-10084", this._processOrder.SKU_OWNER_ID))
            {
                return;
            }

            var msg = new StringBuilder();
            // Compares the incoming SKUs with lines already stored on the order, through
            // `OrderDetails`.
            var skuIds = this._processOrder.ShippingOrderDetailList.Select(n => n.SKU_ID).Distinct().ToList();

            var orderDetails = this.OrderDetails.Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            // One message is added for each stored line that repeats an incoming SKU, so a SKU
            // stored twice is reported twice.
            foreach (var orderDetail in orderDetails)
            {
                msg.Append(string.Format(C.R("OutboundInfoService_000043"), C.R("OutboundInfoService_000044"), orderDetail.SKU_ID));
            }

            if (msg.Length > 0)
            {
                throw new BusinessException(msg.ToString());
            }
        }

        /// <summary>
        /// 设置明细的字段
        /// </summary>
        /// <param name="detail"></param>
        private void SetDefaultValue(ShippingOrderDetailEditDTO detail, ShippingOrderEditDTO orderDTO) 
        {
            // The detail takes its `OWNER_ID` from the order header passed in, overwriting any
            // value it already had.
            detail.OWNER_ID = orderDTO.OWNER_ID;
        }

        #endregion
    }
}
