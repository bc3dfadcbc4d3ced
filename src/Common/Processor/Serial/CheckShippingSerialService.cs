/*
 * Checks, for a shipment, that the given serial numbers may leave. The caller sets owner, SKU and
 * order with SetProcessData, then the serials and order type with SetSerialData, then calls
 * CheckSerial. SetProcessData clears the serial list, so the calls must come in that order.
 * CheckSerial gets the SKU rule and serial rule from InvSerialService and stops unless both turn
 * serial checks on for business type "30". It then finds the rule's shipping-type setting for the
 * order type and, when that setting asks for it, requires every serial to appear in the receipt
 * serial history. Loaded rows stay cached in fields until the next SetProcessData.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public class CheckShippingSerialService
    {
        protected readonly Quantum.Framework.IWmsWorkContext _unity;
        protected readonly Quantum.FrameWorkCore.BaseClass.Service.BaseService _baseService;
        protected readonly CacheOwnerInfo _ownerInfo;
        protected readonly Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;
        /// <summary>
        /// 工作单元
        /// </summary>
        protected readonly Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;

        /// <summary>
        /// Made by the container: the services of the work context, as InvSerialService takes them.
        /// </summary>
        public CheckShippingSerialService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _baseService = new Quantum.FrameWorkCore.BaseClass.Service.BaseService();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // Each instance gets its own InvSerialService. CheckSerial gives it the serials and
            // then reads the SKU and serial rules it resolves.
            _invSerialService = new InvSerialService(unity);
        }
        private SCM.WMS7.Model.Models.serial_rule_shipping_type _serialRuleShippingType;
        private SCM.WMS7.Model.Models.serial_rule _serialRule;
        private SCM.WMS7.Model.Models.sku_rule _skuRule;
        private string _ownerId;
        private string _skuId;
        private string _serialRuleid;
        private string _orderType;
        private string _skuProperty;
        private List<SCM.WMS7.Model.Models.inv_serial> _invSerials;
        private List<string> _serials;
        private InvSerialService _invSerialService;
        /// <summary>
        /// Business type code that is passed to InvSerialService. It must also be in the serial
        /// rule's SERIAL_BUSINESS list before any check is made.
        /// </summary>
        const string _businessType = "30";
        /// <summary>
        /// Holds IS_SHIPPING_CHECK of the matched shipping-type setting. It is only read in
        /// CheckSerial, right after BuildCheckFlag sets it.
        /// </summary>
        private bool _checkFlag;
        private string _orderId;
        private SCM.WMS7.Model.Models.shipping_order _shippingOrder;
        private List<SCM.WMS7.Model.Models.receipt_serial_detail> _receiptSerialDetails;
        private List<SCM.WMS7.Model.Models.receipt_serial_detail_history> _receiptSerialDetailHistorys;

        /// <summary>
        /// 设置处理数据
        /// </summary>
        public void SetProcessData(string ownerId, string skuId, string orderId)
        {
            _ownerId = ownerId;
            _skuId = skuId;
            _orderId = orderId;
            // Reset runs after the new keys are stored and it also clears _serials, so
            // SetSerialData has to be called after this method, not before.
            Reset();
        }
        /// <summary>
        /// 设置序列号处理数据
        /// </summary>
        public void SetSerialData(List<string> serialList, string orderType, string skuProperty = null)
        {
            _orderType = orderType;
            // The list is stored by reference. The receipt-history query and the missing-serial
            // check both read this same list.
            _serials = serialList;
            _skuProperty = skuProperty;
        }
        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            // Clears the lazily loaded rows so the next property access queries again for the new
            // keys. _skuRule, _serialRuleid and _checkFlag are not cleared here; CheckSerial sets
            // them again before use.
            _serials = null;
            _invSerials = null;
            _serialRule = null;
            _serialRuleShippingType = null;
            _shippingOrder = null;
            _receiptSerialDetailHistorys = null;
        }
        private List<SCM.WMS7.Model.Models.receipt_serial_detail_history> ReceiptSerialDetailHistorys
        {
            get
            {
                // Loaded once per SetProcessData: the history rows whose SERIAL_NO is one of the
                // current serials. CheckReceiptedRecord reports any serial with no row here.
                if (_receiptSerialDetailHistorys == null)
                {
                    _receiptSerialDetailHistorys = _crud.GetByQuery<SCM.WMS7.Model.Models.receipt_serial_detail_history>(n => _serials.Contains(n.SERIAL_NO), true);
                }
                return _receiptSerialDetailHistorys;
            }
        }
        private SCM.WMS7.Model.Models.serial_rule_shipping_type SerialRuleShippingType
        {
            get
            {
                // Reads _serialRuleid, so CheckSerial must set it before the first access. Among
                // the rule's settings, the first whose comma-separated ORDER_TYPE_SC contains the
                // exact order type wins. For example, "SO,TO" matches order type "TO". Entries are
                // not trimmed, so "SO, TO" holds " TO" and does not match.
                if (_serialRuleShippingType == null)
                {
                    var configs = _crud.GetByQuery<SCM.WMS7.Model.Models.serial_rule_shipping_type>(n => n.RULE_ID == _serialRuleid, true);
                    _serialRuleShippingType = configs.FirstOrDefault(n => GetOrderType(n.ORDER_TYPE_SC).Contains(_orderType));
                }
                return _serialRuleShippingType;
            }
        }
        private SCM.WMS7.Model.Models.shipping_order ShippingOrder
        {
            get
            {
                if (_shippingOrder == null)
                {
                    _shippingOrder = _crud.GetByID<SCM.WMS7.Model.Models.shipping_order>(_orderId);
                }
                return _shippingOrder;
            }
        }
        /// <summary>
        /// 序列号校验
        /// </summary>
        public void CheckSerial()
        {
            // The serials go to InvSerialService first, so the SkuRule and SerialRule read
            // afterwards belong to this owner and SKU.
            _invSerialService.SetSerialsProcessData(_serials, _ownerId, _skuId, _businessType);
            _skuRule = _invSerialService.SkuRule;
            _serialRule = _invSerialService.SerialRule;
            // Stored before SerialRuleShippingType is first read, because that getter queries by
            // this id.
            _serialRuleid = _serialRule?.SERIAL_RULE_ID;
            if ("Y" != _skuRule.IS_SERIAL || string.IsNullOrEmpty(_skuRule.SERIAL_RULE_ID))
            {
                //只有商品开启服务条码+商品设置序列号的商品才需要校验
                return;
            }
            if (_serialRule == null || !_invSerialService.GetSerialBusiness(_serialRule.SERIAL_BUSINESS).Contains(_businessType))
            {
                //只有序列号规则应用方式包含出库时才需要校验
                return;
            }
            // Having no shipping-type setting for the order type is an error, not a skip. The
            // message names the order, the order type and the rule.
            if (SerialRuleShippingType == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Processor_Serial_000014"), _orderId, _orderType, _serialRuleid));
            }
            BuildCheckFlag();
            // The receipt-history check runs only when IS_SHIPPING_CHECK and
            // IS_RECEIVING_RECORD_CHECK are both "Y". If either is off, all serials pass.
            if (_checkFlag)
            {
                if ("Y" == _serialRuleShippingType.IS_RECEIVING_RECORD_CHECK)
                {
                    CheckReceiptedRecord();
                }
            }
        }
        private void BuildCheckFlag()
        {
            _checkFlag = "Y" == SerialRuleShippingType.IS_SHIPPING_CHECK;
        }
        private void CheckReceiptedRecord()
        {
            // Except yields each missing serial once. Serials A, A, B with history holding only B
            // give just "A" in the message. An empty history fails every serial.
            var noExistsSerials = _serials.Except(ReceiptSerialDetailHistorys.Select(n => n.SERIAL_NO)).ToList();
            if (noExistsSerials.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Processor_Serial_000015"), string.Join(",", noExistsSerials)));
            }
        }
        /// <summary>
        /// 获取订单类型
        /// </summary>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public List<string> GetOrderType(string orderType)
        {
            // Null, empty or blank input gives an empty list, so a setting with no ORDER_TYPE_SC
            // never matches any order type.
            if (!string.IsNullOrWhiteSpace(orderType))
            {
                return orderType.Split(',').ToList();
            }
            return new List<string>();
        }
    }
}
