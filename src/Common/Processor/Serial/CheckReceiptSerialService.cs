/*
 * Validates a batch of serial numbers being received on a work order against the owner and sku
 * serial rule and that rule's settings for the receipt type. Callers first set the order, owner
 * and sku with SetProcessData, which also clears the lazily loaded caches. They then set the
 * serials and receipt type with SetSerialData, and finally call CheckSerial. CheckSerial hands
 * owner control and rule lookup to InvSerialService and rejects serials already in stock. Only
 * when the rule covers business type "10" and the receipt type's receiving check is on does it
 * match the serials against the receipt's serial detail, local shipping history, the transfer
 * source warehouse and borrow shipping orders, throwing a BusinessException on the first failure.
 */
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Processor;
using SCM.WMS7.Service.Services;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public class CheckReceiptSerialService
    {
        protected readonly Quantum.Framework.IWmsWorkContext _unity;
        protected readonly BaseService _baseService;
        protected readonly CacheOwnerInfo _ownerInfo;
        protected readonly CrudRepositoryBase _crud;
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Made by the container: the services of the work context, as InvSerialService takes them.
        /// </summary>
        public CheckReceiptSerialService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _baseService = new BaseService();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The inner InvSerialService is built from the same work context and holds the serial
            // and rule state that CheckSerial reads back after setting it up.
            _invSerialService = new InvSerialService(unity);
        }
        /// <summary>
        /// These caches are filled by the lazy properties below and cleared by Reset; _skuRule,
        /// _serialRuleid and _checkFlag are not cleared but are reassigned inside CheckSerial.
        /// </summary>
        private serial_rule_receipt_type _serialRuleReceiptType;
        private serial_rule _serialRule;
        private sku_rule _skuRule;
        private string _ownerId;
        private string _skuId;
        private string _serialRuleid;
        private string _receiptType;
        private string _skuProperty;
        private List<inv_serial> _invSerials;
        private List<string> _serials;
        private InvSerialService _invSerialService;
        /// <summary>
        /// Business type passed to InvSerialService and looked for in the rule's SERIAL_BUSINESS
        /// list.
        /// </summary>
        private const string _businessType = "10";
        private Boolean _checkFlag = false;//序列号标志 true:需要校验 false:不需要校验
        private string _receiptId;
        private v_receipt_list _receipt;
        private List<receipt_serial_detail> _receiptSerialDetails;
        private List<shipping_serial_detail_history> _shippingSerialDetailHistorys;

        /// <summary>
        /// 设置工作单号和货主、料号，并重置缓存
        /// </summary>
        public void SetProcessData(string ownerId, string skuId, string orderId)
        {
            _ownerId = ownerId;
            _skuId = skuId;
            _receiptId = orderId;
            // Reset also sets _serials to null, so SetSerialData must be called after this, not
            // before, or the serials are wiped.
            Reset();
        }

        /// <summary>
        /// 设置序列号数据
        /// </summary>
        /// <param name="serialList"></param>
        public void SetSerialData(List<string> serialList, string receiptType, string skuProperty = null)
        {
            _receiptType = receiptType;
            _serials = serialList;
            _skuProperty = skuProperty;
        }

        /// <summary>
        /// 重置缓存
        /// </summary>
        private void Reset()
        {
            _serials = null;
            _invSerials = null;
            _serialRule = null;
            _serialRuleReceiptType = null;
            _receipt = null;
            _shippingSerialDetailHistorys = null;
            _receiptSerialDetails = null;
        }

        /// <summary>
        /// 批量序列号历史
        /// </summary>
        private List<shipping_serial_detail_history> ShippingSerialDetailHistorys
        {
            get
            {
                if (_shippingSerialDetailHistorys == null)
                {
                    // Loaded once per Reset, filtered by the serials set at that moment; a later
                    // SetSerialData does not reload it. The history is searched by serial only,
                    // not by order.
                    _shippingSerialDetailHistorys = _crud.GetByQuery<shipping_serial_detail_history>(n => _serials.Contains(n.SERIAL_NO), true).ToList();
                }
                return _shippingSerialDetailHistorys;
            }
        }
        /// <summary>
        /// 序列号规则绑定单据类型
        /// </summary>
        private serial_rule_receipt_type SerialRuleReceiptType
        {
            get
            {
                if (_serialRuleReceiptType == null)
                {
                    // Filters on _serialRuleid, so this must not be read before CheckSerial
                    // assigns it; null when the rule has no binding for the receipt type, which
                    // CheckSerial turns into an error.
                    var serialRuleReceiptTypes = _crud.GetByQuery<serial_rule_receipt_type>(n => n.RULE_ID == _serialRuleid, true);
                    _serialRuleReceiptType = serialRuleReceiptTypes.FirstOrDefault(n => n.RECEIPT_TYPE_SC == _receiptType);
                }
                return _serialRuleReceiptType;
            }
        }
        /// <summary>
        /// 工作单
        /// </summary>
        private v_receipt_list Receipt
        {
            get
            {
                if (_receipt == null)
                {
                    // The receipt view is loaded by order id and shared by the transfer and borrow
                    // checks.
                    _receipt = _crud.Get<v_receipt_list>(n => n.RECEIPT_ID == _receiptId);
                }
                return _receipt;
            }
        }

        /// <summary>
        /// 工作单中的序列号列表
        /// </summary>
        private List<receipt_serial_detail> ReceiptSerialDetails
        {
            get
            {
                if (_receiptSerialDetails == null)
                {
                    // Only rows on this receipt whose serial is in the current batch are loaded,
                    // so a missing serial shows up as a gap in CheckReceiptSerialDetail.
                    _receiptSerialDetails = _crud.GetByQuery<receipt_serial_detail>(n => n.RECEIPT_ID == _receiptId && _serials.Contains(n.SERIAL_NO), true).ToList();
                }
                return _receiptSerialDetails;
            }
        }
        /// <summary>
        /// 序列号规则-业务单据类型检查，具体检查在CheckSerial
        /// </summary>
        /// <param name="isCheckSerialDetailExists"></param>
        /// <exception cref="BusinessException"></exception>
        public void CheckSerial(Boolean isCheckSerialDetailExists = true)
        {
            // InvSerialService has to be given the serials first; its owner control check,
            // InvSerials, SkuRule and SerialRule all come from this setup.
            _invSerialService.SetSerialsProcessData(_serials, _ownerId, _skuId, _businessType);
            _invSerialService.CheckOwnerSerialControl();
            // Runs before any rule gating, so serials already in stock are rejected even when the
            // sku has no serial control.
            CheckInvSerial();
            _skuRule = _invSerialService.SkuRule;
            _serialRule = _invSerialService.SerialRule;
            // Assigned here, before SerialRuleReceiptType is first read below, because that
            // property filters on it.
            _serialRuleid = _serialRule?.SERIAL_RULE_ID;
            //料号序列号控制：否，则不需进行业务的匹配
            if ("Y" != _skuRule.IS_SERIAL || string.IsNullOrEmpty(_skuRule.SERIAL_RULE_ID))
            {
                return;
            }
            //料号绑定的序列号规则不存在 或者 序列号规则业务性中不包含10--接貨，则不进行操作
            if (_serialRule == null || !_invSerialService.GetSerialBusiness(_serialRule.SERIAL_BUSINESS).Contains(_businessType))
            {
                return;
            }
            // First read of SerialRuleReceiptType; it fills the backing field that BuildCheckFlag
            // and CheckTransferReceiptFieldValue read directly.
            if (SerialRuleReceiptType == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000001"), _receiptId, _receiptType, _serialRuleid));
            }
            BuildCheckFlag();
            if (!_checkFlag)
            {
                return;
            }
            // 收货去掉检查工作单和序列号是否已关联，原因是存在序列号表格导入，序列号并没有创建，应该在import结束时检查
            if (!isCheckSerialDetailExists)
            {
                return;
            }
            // From here each check throws on its first failure, in this order: receipt detail,
            // shipping history when enabled, transfer, then borrow.
            CheckReceiptSerialDetail();
            if ("Y" == SerialRuleReceiptType.IS_SHIPPING_RECORD_CHECK)
            {
                //检查出货历史表是否存在，不存在则报错
                CheckShippedRecord();
            }
            // Each of these two checks does nothing unless its flag is exactly "Y" and both field
            // names are non-empty.
            CheckTransfer(SerialRuleReceiptType.IS_TRANSFER_CHECK, SerialRuleReceiptType.TRANSFER_RECEIPT_FIELD, SerialRuleReceiptType.TRANSFER_SHIPPING_FIELD);
            CheckBorrow(SerialRuleReceiptType.IS_BORROW_CHECK, SerialRuleReceiptType.BORROW_RECEIPT_FIELD, SerialRuleReceiptType.BORROW_SHIPPING_FIELD);
        }

        private void CheckInvSerial()
        {
            // Only serials in the New status (in stock) count as already in stock; other statuses do
            // not block receiving.
            var gotSerials = _invSerialService.InvSerials.Where(n => n.SERIAL_STATUS == InvSerialStatus.New).ToList();
            if (gotSerials.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000002"), _receiptId, _skuId, string.Join(",", gotSerials.Select(n => n.SERIAL_NO))));
            }

        }
        /// <summary>
        /// 对工作单序列号明细表检查序列号是否存在
        /// </summary>
        private void CheckReceiptSerialDetail()
        {
            // Except is a set difference that also removes duplicates: serials S1, S1, S2 with
            // only S2 on the receipt report just S1.
            var notInReceiptSeriald = _serials.Except(ReceiptSerialDetails.Select(n => n.SERIAL_NO)).ToList();
            if (notInReceiptSeriald.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000003"), string.Join(",", notInReceiptSeriald)));
            }
        }
        /// <summary>
        /// 检查出货历史表
        /// </summary>
        private void CheckShippedRecord()
        {
            // Any batch serial with no shipping history row at all is reported, whatever order it
            // shipped on.
            var notInShippingHistory = _serials.Except(ShippingSerialDetailHistorys.Select(n => n.SERIAL_NO)).ToList();
            if (notInShippingHistory.Any())
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000004"), string.Join(",", notInShippingHistory)));
            }
        }
        /// <summary>
        /// 检查调拨
        /// </summary>
        /// <param name="isTransferCheck"></param>
        /// <param name="transferReceiptField"></param>
        /// <param name="transferShippingField"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckTransfer(string isTransferCheck, string transferReceiptField, string transferShippingField)
        {
            if ("Y" == isTransferCheck && !string.IsNullOrEmpty(transferReceiptField) && !string.IsNullOrEmpty(transferShippingField))
            {
                // FROM_WH_ID names the source warehouse that is queried remotely; an empty value
                // stops the check with an error.
                var fromWHID = Receipt.FROM_WH_ID;
                CheckFromWhid(fromWHID);
                // The receipt field named by the rule is read by reflection, so a wrong name gives
                // null and fails the next check.
                var transferReceiptFieldValue = GetModelValue(transferReceiptField, Receipt);
                CheckTransferReceiptFieldValue(transferReceiptFieldValue);
                // The remote client is built for the current login user and the source warehouse,
                // so the lookups below run against that warehouse.
                var client = new Proxy.ThirdParty.WMSWebApiServiceClient(UserContext.SetLoginUser(UserContext.GetLoginUser(), false), fromWHID);
                Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameter = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
                // Only whether any order matches is used, so the page size just caps how many come
                // back.
                searchParameter.PageInfo.PageSize = 99;
                // A single equality condition: the shipping field named in the rule must equal the
                // receipt's value for that field.
                searchParameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = transferShippingField,
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                    Value = transferReceiptFieldValue
                });
                var shippingOrders = client.GetShippingOrder(searchParameter);
                if (shippingOrders.Count == 0)
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000005"), transferShippingField, transferReceiptFieldValue));
                }
                // The history comes from the source warehouse, and any batch serial missing there
                // is reported together with that warehouse id.
                var historyList = client.GetShippingSerialDetailHistory(_serials);
                var notInShippingHistory = _serials.Except(historyList.Select(n => n.SERIAL_NO)).ToList();
                if (notInShippingHistory.Count > 0)
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000006"), string.Join(",", notInShippingHistory), fromWHID));
                }
            }
        }
        /// <summary>
        /// 检查租借
        /// </summary>
        /// <param name="isBorrowCheck"></param>
        /// <param name="borrowRecieptField"></param>
        /// <param name="borrowShippingField"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckBorrow(string isBorrowCheck, string borrowRecieptField, string borrowShippingField)
        {
            if ("Y" == isBorrowCheck && !string.IsNullOrEmpty(borrowRecieptField) && !string.IsNullOrEmpty(borrowShippingField))
            {
                // Unlike the transfer check, the borrow check uses local data only.
                var borrowReceiptFieldValue = GetModelValue(borrowRecieptField, Receipt);
                if (string.IsNullOrEmpty(borrowReceiptFieldValue))
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000007"), borrowRecieptField));
                }
                // Builds a v_shipping_list filter from the one field and value pair, with the
                // rule's shipping field name as the column.
                var condition = CommonMethod.ScreenListWhere((System.Linq.Expressions.Expression<Func<v_shipping_list, bool>>)null, new List<object[]>
                    {
                        new object[] { borrowShippingField, borrowReceiptFieldValue }
                    }, true, false, true);
                var shippingOrders = _crud.GetByQuery<v_shipping_list>(condition, true);
                if (shippingOrders.Count == 0)
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000008"), borrowRecieptField, borrowReceiptFieldValue));
                }
                // Only the first matching order is compared, with an exact, case-sensitive string
                // match, so "A1" against "a1" is rejected.
                var borrowShippingValue = GetModelValue(borrowShippingField, shippingOrders.First());
                if (borrowReceiptFieldValue != borrowShippingValue)
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000009"), borrowShippingValue, borrowReceiptFieldValue));
                }
                // Local history is queried here directly rather than through the cached
                // ShippingSerialDetailHistorys list.
                var notInShippingHistory = _serials.Except(_crud.GetQueryableByQuery<shipping_serial_detail_history>(n => _serials.Contains(n.SERIAL_NO), false).ToList().Select(n => n.SERIAL_NO)).ToList();
                if (notInShippingHistory.Any())
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000010"), string.Join(",", notInShippingHistory)));
                }
            }
        }

        private void CheckFromWhid(string fromWhid)
        {
            if (string.IsNullOrEmpty(fromWhid))
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000011"), _receiptId));
            }
        }

        private void CheckTransferReceiptFieldValue(string receiptFieldValue)
        {
            if (string.IsNullOrEmpty(receiptFieldValue))
            {
                // Reads the backing field, which the SerialRuleReceiptType property has already
                // filled by the time CheckTransfer runs.
                throw new BusinessException(string.Format(C.R("Processor_Serial_000012"), _serialRuleReceiptType.TRANSFER_RECEIPT_FIELD));
            }
        }

        private void CheckSkuProperty(List<string> skuPropertyList)
        {
            // Passes when the list is null or empty; otherwise _skuProperty must be an exact
            // member, so the list A,B with C throws.
            if (skuPropertyList != null && skuPropertyList.Count > 0 && !skuPropertyList.Contains(_skuProperty))
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000013"), _skuProperty, string.Join(",", skuPropertyList)));
            }
        }
        /// <summary>
        /// 获取检查标志
        /// </summary>
        private void BuildCheckFlag()
        {
            // Only exactly "Y" turns the check on; null or any other value makes CheckSerial
            // return before the detail checks.
            _checkFlag = _serialRuleReceiptType.IS_RECEIVING_CHECK == "Y";
        }

        public List<string> GetSkuProperty(string skuProperty)
        {
            if (!string.IsNullOrWhiteSpace(skuProperty))
            {
                // Split keeps empty items, so "A,,B" gives A, an empty string and B; null or blank
                // input gives an empty list.
                return skuProperty.Split(',').ToList();
            }
            else
            {
                return new List<string>();
            }
        }
        /// <summary>
        /// 取实体类字段值
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="obj">实体类对象</param>
        /// <returns></returns>
        public string GetModelValue(string FieldName, object obj)
        {
            try
            {
                // GetProperty matches the public property name case-sensitively; an unknown name
                // returns null and GetValue then throws, which the catch below turns into null. A
                // value of 5 becomes "5", and a null value becomes "", which is returned as null.
                string value = Convert.ToString(obj.GetType().GetProperty(FieldName).GetValue(obj, null));
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }
                else
                {
                    return value;
                }
            }
            catch
            {
                // Any failure, such as a null object or an unknown field, yields null, which
                // callers treat like an empty value and report with their own message.
                return null;
            }
        }
    }
}
