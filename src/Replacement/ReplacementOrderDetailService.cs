/*
 * Adds and removes the lines of a replacement order, where each line points at one receipt or
 * shipping order, and keeps the parent order's owner and customer in step with those lines.
 * Callers set the parent id with SetParam first. Create then runs a fixed chain of private steps:
 * it rejects a document already used by a line, loads and checks the parent through
 * IReplacementOrderService, loads the source document, checks the owner, numbers and inserts the
 * line, fills owner and customer, and makes one Commit. The steps share state only through fields,
 * so they rely on that order. Delete removes lines, and EditOrderByDetail recomputes owner and
 * customer from the lines left.
 */
using AutoMapper;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Replacement
{
    public partial class ReplacementOrderDetailService : IReplacementOrderDetailService
    {
        /// <summary>
        /// _unity is both the context passed to audit filling and the resolver used for the
        /// parent-order service.
        /// </summary>
        private IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ReplacementOrderDetailService(IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            // The parent-order service is resolved from the context, and BaseOrderCheck hands it
            // the id and the loaded parent before calling its checks.
            this._iReplacementOrderService = unity.Resolve<IReplacementOrderService>();
            // Lines taken from a receipt, and lines taken from (or cancelling) a shipping order.
            this._receiptType = new List<string> { ReplacementType.ReplacementReceipt };
            // Membership in these lists decides every receipt-versus-shipping branch below; a type
            // in neither list takes the shipping-order path in SetEditOrderDetail, CheckOwner,
            // SetDetailDefaultValue and FullOrderOwnerId.
            this._orderType = new List<string> { ReplacementType.ReplacementOrder, ReplacementType.CancelOrder };
        }
        /// <summary>
        /// The parent order is shared with the parent-order service, and owner and customer changes
        /// are written onto this object before the Commit.
        /// </summary>
        private replacement_order _replacementOrder;
        private replacement_order_detail _replacementOrderDetail;
        /// <summary>
        /// In Create this list is loaded before the new line is inserted, so it holds only the
        /// earlier lines, and an empty list marks the first line.
        /// </summary>
        private List<replacement_order_detail> _replacementOrderDetails;
        private receipt _receipt;
        private shipping_order _order;
        private List<int> _cannotEditStatus;
        private List<string> _receiptType;
        private List<string> _orderType;
        private SysCodeSetting _replacementOrderStatus;
        private SysCodeSetting _replacementType;
        private string _replacementId;
        /// <summary>
        /// Owner and customer fields are reset to this value when no remaining line supplies them.
        /// </summary>
        private string _strDefaultValue = string.Empty;
        private ReplacementOrderDetailEditDTO _editDto;
        private IReplacementOrderService _iReplacementOrderService;

        /// <summary>
        /// 设置基础参数
        /// </summary>
        /// <param name="replacementId"></param>
        public void SetParam(string replacementId)
        {
            // Every query and the parent lookup use _replacementId, so this must be called before
            // Create, Delete or EditOrderByDetail.
            _replacementId = replacementId;
            // Cached parent and line data are dropped so nothing loaded for a previous id is
            // reused; _receipt, _order and _editDto are not cleared here.
            Reset();
        }

        #region 重置
        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            _replacementOrder = null;
            _replacementOrderDetail = null;
            _replacementOrderDetails = null;
        }
        #endregion

        public void SetOrderParam(replacement_order replacementOrder)
        {
            // Supplying the parent here skips the database load in SetOrder; EditOrderByDetail
            // never loads the parent itself, so it needs it set here or by an earlier Create or
            // Delete since SetParam.
            _replacementOrder = replacementOrder;
        }

        #region 查询解除策略明细
        /// <summary>
        /// 查询解除策略明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<replacement_order_detail> Search(SearchParameters searchParameters)
        {
            // Paging and filters come entirely from searchParameters; no restriction to
            // _replacementId is added.
            return _crud.GetByPage<replacement_order_detail>(searchParameters).ToList();
        }
        #endregion

        #region 根据出库单或者入库单创建操作单
        /// <summary>
        /// 根据出库单或者入库单创建操作单
        /// </summary>
        /// <param name="editDto"></param>
        public void Create(ReplacementOrderDetailEditDTO editDto)
        {
            // 参数赋值
            _editDto = editDto;
            // 获取当前添加编辑对象
            SetOrderDetail();
            // 校验是否生成过替代策略
            CheckOrderDetailExist();
            // 基础校验
            BaseOrderCheck();
            // 设置出库单入库单信息
            SetEditOrderDetail();
            // 校验货主是否一致
            CheckOwner();
            // 获取所有解除明细
            SetReplacementOrderDetails();
            // 设置默认值
            SetDetailDefaultValue();
            // 填充审计字段信息
            CommonMethod.AutoFillModelData<ReplacementOrderDetailEditDTO>(_editDto, _unity, true);
            // 添加明细
            _crud.Insert<replacement_order_detail>(WmsAutoMapper.Mapper.Map<ReplacementOrderDetailEditDTO, replacement_order_detail>(editDto, new replacement_order_detail()));
            // 设置替代单货主
            FullOrderOwnerId();
            // 设置替代单客户
            FullOrderCustomerInfo();
            // 设置替代单信息
            CommonMethod.AutoFillModelData<replacement_order>(_replacementOrder, _unity, true);
            // 提交事务
            _unitofWork.Commit();
        }
        #endregion

        #region 基础验证
        /// <summary>
        /// 校验替代解除单是否存在
        /// </summary>
        private void BaseOrderCheck()
        {
            // 设置替代单基础信息
            SetOrder();
            // 校验替代解除单是否存在,设置母单对象
            _iReplacementOrderService.SetParam(_replacementId);
            // Both the id and this same object are handed over, so the parent service's checks and
            // this class's later edits act on one instance.
            _iReplacementOrderService.SetParam(_replacementOrder);
            _iReplacementOrderService.CheckExist();
            // 校验解除策略单和替代解除单状态是否可操作
            _iReplacementOrderService.CheckStatus();
        }
        #endregion

        #region 设置默认值
        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <returns></returns>
        private void SetDetailDefaultValue()
        {
            _editDto.LINE_ID = _replacementOrderDetails.Count == 0 ? 1 : _replacementOrderDetails.Max(n => n.LINE_ID) + 1;
            if (_receiptType.Contains(_editDto.REPLACEMENT_TYPE))
            {
                _editDto.ORDER_FLAG = "01";
                _editDto.ORDER_TYPE = _receipt.RECEIPT_TYPE_SC;
                return;
            }
            // Receipt lines and CancelOrder lines share flag 01, and only other shipping types,
            // such as ReplacementOrder, get 02.
            if (_editDto.REPLACEMENT_TYPE == ReplacementType.CancelOrder)
            {
                _editDto.ORDER_FLAG = "01";
            }
            else
            {
                _editDto.ORDER_FLAG = "02";
            }
            // Reached for all non-receipt types; _order was loaded by SetEditOrderDetail.
            _editDto.ORDER_TYPE = _order.ORDER_TYPE_SC;
        }
        #endregion

        #region 设置订单货主
        /// <summary>
        /// 设置订单货主
        /// </summary>
        private void FullOrderOwnerId(bool isDelete = false)
        {

            // The owner is set only while the order has no lines, so in Create the first line
            // decides it and later lines must match it through CheckOwner; with lines present
            // nothing changes.
            if (!_replacementOrderDetails.Any())
            {
                if (isDelete)
                {
                    // When deletes leave no lines the owner is cleared, so the next first line can
                    // set a new one.
                    _replacementOrder.OWNER_ID = _strDefaultValue;
                    return;
                }
                // 服从入库单货主
                if (_receiptType.Contains(_editDto.REPLACEMENT_TYPE))
                {
                    _replacementOrder.OWNER_ID = _receipt.OWNER_ID;
                    return;
                }
                // 出库单货主
                _replacementOrder.OWNER_ID = _order.OWNER_ID;
            }
        }
        #endregion

        #region 设置客户信息
        /// <summary>
        /// 设置客户信息
        /// </summary>
        private void FullOrderCustomerInfo()
        {
            // The customer is taken only from the first shipping-type line: if an earlier line was
            // ReplacementOrder or CancelOrder it stays as is, and receipt lines skip this because
            // _order is null.
            if (!_replacementOrderDetails.Any(n => _orderType.Contains(n.REPLACEMENT_TYPE)) && _order != null)
            {
                // The trade partner is looked up by the shipping order id; when none is found the
                // customer fields are left untouched.
                var shippingTradePartner = _crud.GetByID<shipping_trade_partner>(_order.SHIPPING_ORDER_ID);
                if (shippingTradePartner != null)
                {
                    _replacementOrder.CUSTOMER_ID = shippingTradePartner.CUSTOMER_ID;
                    _replacementOrder.RCUSTOMER_ZIP = shippingTradePartner.CUSTOMER_ZIP;
                    _replacementOrder.RCUSTOMER_ADDRESS = shippingTradePartner.CUSTOMER_ADDRESS;
                    _replacementOrder.RCUSTOMER_REF = shippingTradePartner.CUSTOMER_REF;
                }
            }
        }
        #endregion

        #region 删除-设置客户信息
        /// <summary>
        /// 设置客户信息
        /// </summary>
        private void FullOrderCustomerInfoForDelete()
        {
            // The customer is recomputed from the remaining shipping-type lines, and if none
            // remain every customer field is blanked instead of being kept from a deleted line.
            var orderDetails = _replacementOrderDetails.Where(n => _orderType.Contains(n.REPLACEMENT_TYPE)).ToList();
            if (orderDetails.Any())
            {
                // 设置客户
                var orderDetail = orderDetails.OrderBy(n => n.LINE_ID).First();
                var shippingTradePartner = _crud.GetByID<shipping_trade_partner>(orderDetail.RORDER_ID);
                if (shippingTradePartner != null)
                {
                    _replacementOrder.CUSTOMER_ID = shippingTradePartner.CUSTOMER_ID;
                    _replacementOrder.RCUSTOMER_ZIP = shippingTradePartner.CUSTOMER_ZIP;
                    _replacementOrder.RCUSTOMER_ADDRESS = shippingTradePartner.CUSTOMER_ADDRESS;
                    _replacementOrder.RCUSTOMER_REF = shippingTradePartner.CUSTOMER_REF;
                }
            }
            else
            {
                // 设置客户
                _replacementOrder.CUSTOMER_ID = _strDefaultValue;
                _replacementOrder.RCUSTOMER_ZIP = _strDefaultValue;
                _replacementOrder.RCUSTOMER_ADDRESS = _strDefaultValue;
                _replacementOrder.RCUSTOMER_REF = _strDefaultValue;
            }
        }
        #endregion

        #region 校验货主是否一致
        /// <summary>
        /// 校验货主是否一致
        /// </summary>
        private void CheckOwner()
        {
            // 货主
            if (!string.IsNullOrEmpty(_replacementOrder.OWNER_ID))
            {
                // The check runs only when the parent already has an owner, so a parent with none,
                // because it has no lines yet or was cleared after deletes, accepts any source
                // owner.
                var ownerId = string.Empty;
                var message = string.Empty;
                if (_receiptType.Contains(_editDto.REPLACEMENT_TYPE))
                {
                    ownerId = _receipt.OWNER_ID;
                    message = string.Format(C.R("Replacement_000561"), _receipt.RECEIPT_ID, ownerId);
                }
                else
                {
                    ownerId = _order.OWNER_ID;
                    message = string.Format(C.R("Replacement_000562"), _order.SHIPPING_ORDER_ID, ownerId);
                }
                // Ordinal string comparison: parent owner A against a shipping order owned by B
                // throws a message naming both, while equal owners pass.
                if (ownerId != _replacementOrder.OWNER_ID)
                {
                    throw new BusinessException(string.Format(C.R("Replacement_000563"), _replacementOrder.OWNER_ID, message));
                }
            }
        }
        #endregion

        #region 删除策略明细
        /// <summary>
        /// 删除策略明细
        /// </summary>
        /// <param name="lineIds"></param>
        public void Delete(List<decimal> lineIds)
        {
            BaseOrderCheck();
            // Only lines of this parent whose LINE_ID is in lineIds match; owner and customer are
            // not touched here, EditOrderByDetail does that.
            _crud.BatchDelete<replacement_order_detail>(n => n.REPLACEMENT_ORDER_ID == _replacementId && lineIds.Contains(n.LINE_ID));
            _unitofWork.Commit();
        }
        #endregion

        #region 修改订单
        /// <summary>
        /// 修改订单
        /// </summary>
        public void EditOrderByDetail()
        {
            // Lines are reloaded after the delete, so owner and customer are derived from what
            // remains.
            SetReplacementOrderDetails();
            // 设置替代单货主
            FullOrderOwnerId(true);
            // 设置替代单客户
            FullOrderCustomerInfoForDelete();
            // 设置替代单信息
            CommonMethod.AutoFillModelData<replacement_order>(_replacementOrder, _unity, true);
            // 提交事务
            _unitofWork.Commit();
        }
        #endregion

        #region 非查询方法

        #region 校验出库明细
        /// <summary>
        /// 校验出库明细
        /// </summary>
        private void CheckOrderDetailExist()
        {
            // SetOrderDetail searches by type and source document id across all replacement
            // orders, so a document used by any order, not just this one, is rejected.
            if (_replacementOrderDetail != null)
            {
                throw new BusinessException(string.Format(C.R("Replacement_000564"), _replacementOrderDetail.REPLACEMENT_ORDER_ID, _replacementOrderDetail.REPLACEMENT_TYPE, _replacementOrderDetail.RORDER_ID));
            }
        }
        #endregion

        #region 设置订单明细
        /// <summary>
        /// 设置订单明细
        /// </summary>
        private void SetOrderDetail()
        {
            _replacementOrderDetail = _crud.Get<replacement_order_detail>(n => n.REPLACEMENT_TYPE == _editDto.REPLACEMENT_TYPE && n.RORDER_ID == _editDto.RORDER_ID);
        }
        #endregion

        #region 设置订单明细集合
        /// <summary>
        /// 设置订单明细集合
        /// </summary>
        private void SetReplacementOrderDetails()
        {
            _replacementOrderDetails = _crud.GetByQuery<replacement_order_detail>(n => n.REPLACEMENT_ORDER_ID == _replacementId);
        }
        #endregion

        #region 设置入库单或者出库单
        /// <summary>
        /// 设置入库单或者出库单
        /// </summary>
        private void SetEditOrderDetail()
        {
            if (_receiptType.Contains(_editDto.REPLACEMENT_TYPE))
            {
                SetReceipt();
                // _order is cleared for receipt lines so FullOrderCustomerInfo does not reuse a
                // shipping order left from an earlier call on this instance.
                _order = null;
                return;
            }
            SetShippingOrder();
        }
        #endregion

        #region 设置入库单
        /// <summary>
        /// 设置入库单
        /// </summary>
        private void SetReceipt()
        {
            _receipt = _crud.GetByID<receipt>(_editDto.RORDER_ID);
        }
        #endregion

        #region 设置出库单
        /// <summary>
        /// 设置出库单
        /// </summary>
        private void SetShippingOrder()
        {
            _order = _crud.GetByID<shipping_order>(_editDto.RORDER_ID);
        }
        #endregion

        #region 设置策略单
        /// <summary>
        /// 设置策略单
        /// </summary>
        private void SetOrder()
        {
            if (_replacementOrder == null)
            {
                // The parent is loaded only when SetOrderParam or an earlier call since SetParam
                // has not already set it.
                _replacementOrder = _iReplacementOrderService.GetModelById(_replacementId);
            }
        }
        #endregion

        #endregion
    }
}
