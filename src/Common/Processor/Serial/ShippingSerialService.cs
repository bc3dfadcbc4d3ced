/*
 * Tracks serial numbers through the shipping of an order. Scanned serials become shipping serial
 * history rows and can be bound to containers, marked shipped when shipping history is saved, or
 * have each of those steps reversed along with stock serials and order quantities. Callers first
 * call SetProcessData with order, owner and SKU; this clears every cached list. They may then call
 * SetSerailData, SetOptions or DisabledAutoCommit. ShippingOrder and ShippedSerials load lazily
 * and are cached in fields that the methods share and often overwrite. Stock serials are read and
 * changed through an InvSerialService, and writes go through one shared unit of work, while some
 * methods open their own database transactions.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public partial class ShippingSerialService
    {
        #region  公共属性
        /// <summary>
        /// Work context used to resolve the cache, repository, unit of work and processors, and
        /// passed to every system-setting lookup.
        /// </summary>
        protected readonly IWmsWorkContext _unity;
        /// <summary>
        /// Used only to run AutoFillModelData on history rows before they are inserted or rebound.
        /// </summary>
        protected readonly BaseService _baseService;
        protected readonly CacheOwnerInfo _ownerInfo;
        /// <summary>
        /// Repository behind every query, update, insert, batch delete and raw SQL command in this
        /// class.
        /// </summary>
        protected readonly CrudRepositoryBase _crud;
        /// <summary>
        /// Shared unit of work: Commit persists pending changes, Reset is called on failure paths,
        /// and its DataContext is used to open transactions.
        /// </summary>
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Stock serial rows matching _analyzeSerials, copied from _invSerialService.InvSerials
        /// right after each SetSerialsProcessData call.
        /// </summary>
        private List<inv_serial> _invSerials;
        /// <summary>
        /// Shipping serial status that GetSerials() filters on. CancelScanSerial sets it to New,
        /// and Reset puts it back to 0.
        /// </summary>
        private int _step;
        //是否支持无序列号发货
        private bool? _isAllowWithoutScanOrderTye;
        /// <summary>
        /// Serial numbers the current operation works on. When null or empty,
        /// BuildInvSerialByUniqueLevel applies no serial-number filter.
        /// </summary>
        private List<string> _analyzeSerials;
        private string _orderId;
        private string _ownerId;
        private string _skuId;
        /// <summary>
        /// When true, ScanSerial silently drops serials already recorded on the order instead of
        /// throwing.
        /// </summary>
        private bool _isCanRepectScan;
        /// <summary>
        /// When true, the grouped SaveShippingSerialDetail compares total shipped quantity against
        /// the scanned serial quantity before marking anything.
        /// </summary>
        private bool _isCheckScanQty;
        /// <summary>
        /// Cached shipping serial history rows. Many methods overwrite it with their own query, so
        /// its content depends on which method ran last on this instance.
        /// </summary>
        private List<shipping_serial_detail_history> _shippedSerials;
        /// <summary>
        /// Pick details filled by SetPickDetail. SerialShipped narrows it further to SKUs that have
        /// scanned serials.
        /// </summary>
        private List<shipping_pick_detail> _pickDetails;
        /// <summary>
        /// Stateful helper: each SetSerialsProcessData or SetProcessData call replaces what its
        /// InvSerials and property lookups return.
        /// </summary>
        private InvSerialService _invSerialService;
        /// <summary>
        /// Backing field for ShippingOrder. Setting it to null forces a reload on the next access.
        /// </summary>
        private shipping_order _shippingOrder;
        /// <summary>
        /// Decides whether Commit() without arguments persists changes. DisabledAutoCommit turns it
        /// off so a caller can commit several operations together.
        /// </summary>
        private bool isAutoCommit;

        /// <summary>
        /// Resolves all dependencies once from the work context. Per-order state is set later
        /// through SetProcessData.
        /// </summary>
        public ShippingSerialService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseService = new BaseService();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _invSerialService = new InvSerialService(unity);
            // Auto-commit is on by default, so CancelScanSerial, ScanSerial and BindingContainer
            // save immediately unless disabled.
            isAutoCommit = true;
        }

        #endregion 公共属性

        #region 钩子数据

        /// <summary>
        /// Property filter set by ScanSerial. When non-empty, SetPickDetail keeps only picks whose
        /// lot carries this property. Reset does not clear it.
        /// </summary>
        private string _skuProperty;

        /// <summary>
        /// 钩子数据，批量数据处理
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="isCanRepectScan"></param>
        /// <param name="isCheckScanQty">检查已发货数量和已扫描序列号数量关系</param>
        public void SetProcessData(string orderId, string ownerId, string skuId, bool isCanRepectScan = false, bool isCheckScanQty = false)
        {
            _orderId = orderId;
            _ownerId = ownerId;
            _skuId = skuId;
            _isCanRepectScan = isCanRepectScan;
            _isCheckScanQty = isCheckScanQty;
            // Reset must run before ProcessInit, because ProcessInit reads ShippingOrder, which
            // would otherwise still return the order cached by a previous call.
            Reset();
            ProcessInit();
        }

        /// <summary>
        /// 设置批量序列号历史表
        /// </summary>
        /// <param name="serialNos"></param>
        public void SetSerailData(List<string> serialNos)
        {
            // Must be called after SetProcessData, because Reset clears this list. It narrows the
            // ShippedSerials query only while that list has not been loaded yet.
            _analyzeSerials = serialNos;
        }
        #endregion 钩子数据

        #region 非公开方法


        private void ProcessInit()
        {
            // Owner falls back to the order's owner only when an order ID is set and no owner was
            // given.
            if (!string.IsNullOrEmpty(_orderId) && string.IsNullOrEmpty(_ownerId))
            {
                _ownerId = ShippingOrder.OWNER_ID;
            }
        }

        private void Reset()
        {
            // Clears every cached list and flag, so the next property access reloads for the new
            // order. Order, owner, SKU, _skuProperty and options are left as they are.
            _analyzeSerials = null;
            _invSerials = null;
            _shippedSerials = null;
            _skuSerialProperty = null;
            _pickDetails = null;
            _shippingOrder = null;
            _isAllowWithoutScanOrderTye = null;
            _step = 0;
        }
        #endregion 非公开方法

        #region 公开属性

        /// <summary>
        /// Lazily loads the order by _orderId and keeps it until Reset. Returns null when no order
        /// matches, which CheckOrderExist relies on.
        /// </summary>
        public shipping_order ShippingOrder
        {
            get
            {
                if (_shippingOrder == null)
                {
                    //Note: 此处未使用C.GetByID方法，避免发货加密时重复记录日志
                    _shippingOrder = _crud.GetByID<shipping_order>(_orderId);
                }
                return _shippingOrder;
            }
        }

        //根据唯一键获取序列号的一条或者多条数据
        public List<shipping_serial_detail_history> ShippedSerials
        {
            get
            {
                if (_shippedSerials == null)
                {
                    BuildInvSerialByUniqueLevel();
                }

                return _shippedSerials;
            }
        }

        /// <summary>
        /// Builds one dynamic query over shipping serial history. The order scope comes first, then
        /// the uniqueness scope from setting SYS-10156, then the serial numbers. Example: setting
        /// "SKU", owner O1, SKU S1 and a wave holding orders A and B selects rows with order in (A,
        /// B), owner O1 and SKU S1.
        /// </summary>
        private void BuildInvSerialByUniqueLevel()
        {
            if (_shippedSerials == null)
            {
                _shippedSerials = new List<shipping_serial_detail_history>();

                // The setting value picks how far the serial lookup is narrowed. Values other than
                // "OWNER" and "SKU" leave it at order level.
                var serialControl = CacheSysSetting.GetSettingValue(_unity, "SYS-10156", _ownerId);

                var builder = new DefaultLambdaExpression<shipping_serial_detail_history>();

                //此处如果是单号发货生成的序列号历史表数据，可直接根据订单号获取数据
                if (string.IsNullOrEmpty(ShippingOrder.WAVE_ID))
                {
                    builder.Append(nameof(shipping_serial_detail_history.SHIPPING_ORDER_ID), _orderId);
                }
                else
                {
                    //此处处理波次发货自动拣货，请注意根据SHIPPING_ORDER_ID、SHIPPING_SERIAL_STATUS加相关索引，参考Index_SHIPPING_ORDER_ID_SHIPPING_SERIAL_STATUS
                    var shippingOrders = _crud.GetByQuery<wave_detail>(n => n.WAVE_ID == ShippingOrder.WAVE_ID).Select(n => n.SHIPPING_ORDER_ID).ToArray();
                    builder.Contains(nameof(shipping_serial_detail_history.SHIPPING_ORDER_ID), shippingOrders);
                }

                //注意序列号唯一键设置
                switch (serialControl)
                {
                    case "OWNER":
                        // Owner-level uniqueness needs an owner, otherwise the query would run
                        // unscoped by owner.
                        if (string.IsNullOrEmpty(_ownerId))
                        {
                            throw new BusinessException(C.R("货主不能为空"));
                        }

                        builder.Append(nameof(shipping_serial_detail_history.OWNER_ID), _ownerId);
                        break;

                    case "SKU":
                        // SKU-level uniqueness needs both owner and SKU.
                        if (string.IsNullOrEmpty(_ownerId) || string.IsNullOrEmpty(_skuId))
                        {
                            throw new BusinessException(C.R("货主、货品都不能为空"));
                        }

                        builder.Append(nameof(shipping_serial_detail_history.OWNER_ID), _ownerId);
                        builder.Append(nameof(shipping_serial_detail_history.SKU_ID), _skuId);
                        break;
                }

                // An empty list adds no condition rather than a condition that matches nothing.
                if (_analyzeSerials != null && _analyzeSerials.Any())
                {
                    builder.Contains(nameof(shipping_serial_detail_history.SERIAL_NO), _analyzeSerials);
                }

                _shippedSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(builder.GetExpression(), false).ToList();
            }
        }

        private SerialOptions _options;

        public SerialOptions Options
        {
            get
            {
                // Created on first access, so Options is never null for readers of this property.
                if (_options == null)
                {
                    _options = new SerialOptions();
                }
                return _options;
            }
            set { _options = value; }
        }

        public bool IsAllowWithoutScan
        {
            // Scanning is optional when either the option flag or the order-type setting allows
            // it.
            get { return Options.IsAllowWithoutScan || IsAllowWithoutScanOrderTye; }
        }

        public bool IsAllowWithoutScanOrderTye
        {
            get
            {
                if (_isAllowWithoutScanOrderTye == null)
                {
                    if (ShippingOrder != null)
                    {
                        // The setting for the order's owner is a comma-separated list of order
                        // types.
                        var orderTypes = CacheSysSetting.GetSettingValue(_unity, "SYS-10128", ShippingOrder.OWNER_ID);

                        // Match is exact after splitting on commas, with no trimming. Example:
                        // "A,B" with order type B gives true, but "A, B" yields " B" and gives
                        // false. The result is cached until Reset.
                        _isAllowWithoutScanOrderTye = !string.IsNullOrEmpty(orderTypes) && orderTypes.Split(',').Contains(ShippingOrder.ORDER_TYPE_SC);
                    }
                    else
                    {
                        // Without an order, scanning stays required.
                        _isAllowWithoutScanOrderTye = false;
                    }
                }

                return _isAllowWithoutScanOrderTye.Value;
            }
        }

        public List<string> AnalyzeSerials
        {
            get
            {
                return _analyzeSerials;
            }
        }

        /// <summary>
        /// SKUs whose receipt property marks them as serial-managed (IsSerial Y), filled only by
        /// SetSkuSerialProperty.
        /// </summary>
        private List<SkuSerialProperty> _skuSerialProperty;

        #endregion 公开属性

        #region 设置方法

        private void SetSkuSerialProperty()
        {
            // Relies on _invSerialService having been given the SKUs earlier through
            // SetProcessData, as SerialShipped does in its third step.
            _skuSerialProperty = _invSerialService.GetReceiptSkuProperty().Where(n => YNC.Y == n.IsSerial).ToList();
        }

        private void CheckExistSkuInOrder()
        {
            //待发货的序列号，必须是当前WMS系统的货品（本地货品必须存在所有序列号中）
            var serialSkuIds = _invSerials.Select(n => n.SKU_ID).Distinct();
            var pickSkuIds = _pickDetails.Select(n => n.SKU_ID).Distinct();
            var existSkuIds = serialSkuIds.Except(pickSkuIds);

            if (existSkuIds.Any())
            {
                //序列号为:{0},货品:{1}，不是单据{2}的发货明细
                throw new BusinessException(string.Format(C.R("Processor_Serial_000052"), string.Join(",", existSkuIds), _orderId));
            }
        }

        #endregion 设置方法

        /// <summary>
        /// 取消已扫描序列号
        /// </summary>
        /// <param name="serialList">如果为空，则取消整个单据的序列号</param>
        public void CancelScanSerial(List<string> serialList, string isCheckInvSerial = YNC.Y)
        {
            // GetSerials() filters on _step, so a null serial list with IsSupportNoSerial set
            // cancels the New rows of this order and SKU.
            _step = ShippingOrderSerialStatus.New;
            // A given list is used as is. Only a null list with IsSupportNoSerial loads the
            // serials from history.
            _analyzeSerials = GetSerials(serialList);
            // Stops with a business exception when there is nothing to cancel.
            CheckHasSerials(_analyzeSerials);
            // Loads the stock serials for these numbers so their statuses can be rolled back.
            _invSerialService.SetSerialsProcessData(_analyzeSerials, _ownerId, _skuId);
            _invSerials = _invSerialService.InvSerials;
            if (YNC.Y == isCheckInvSerial)
            {
                _invSerialService.CheckInvSerial(InvSerialStatus.WaitingShipping);
            }

            // Refuses when any of the serials already has a Shipped history row, because shipped
            // serials must go through the shipped-cancel path.
            CheckSerialIsShipped();

            // Status 70 keeps its status and only clears the pending status in SERIAL_UDF1 back to
            // New. Every other status returns to New with UDF1 emptied, which undoes what
            // ScanSerial set.
            foreach (var serial in _invSerials)
            {
                if (serial.SERIAL_STATUS == 70)
                {
                    serial.SERIAL_UDF1 = InvSerialStatus.New.ToString();
                }
                else
                {
                    serial.SERIAL_STATUS = InvSerialStatus.New;
                    serial.SERIAL_UDF1 = string.Empty;
                }

                _crud.Update(serial);
            }

            // Only New rows of this order are deleted. Shipped rows for the same serials stay
            // untouched.
            var builder = new DefaultLambdaExpression<shipping_serial_detail_history>(n =>
                n.SHIPPING_ORDER_ID == _orderId && _analyzeSerials.Contains(n.SERIAL_NO) &&
                n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New);

            if (!string.IsNullOrEmpty(_skuId))
            {
                builder.Append(nameof(shipping_serial_detail_history.SKU_ID), _skuId); //GOOD, table has property SKU_ID
            }

            _crud.BatchDelete(builder.GetExpression());
            // Persists only when auto-commit is on. Otherwise the caller must commit the unit of
            // work.
            Commit();
        }

        /// <summary>
        /// 扫描序列号: the counterpart of CancelScanSerial - the stock serials become WaitingShipping
        /// and a New shipping serial history row is recorded for each one on the order; a given
        /// container is bound to them (SSHD_UDF1) as BindingContainer does.
        /// </summary>
        public void ScanSerial(List<string> serialNos, string shippingContainerId = null, string skuProperty = null, bool isCheck = true, bool isCheckInvSerial = true, bool ignoreQtyCheck = false)
        {
            _analyzeSerials = serialNos;
            _skuProperty = skuProperty;
            // Repeat-scan mode drops serials already recorded on the order in any status. Example:
            // scanning A, B, C with A recorded leaves B and C.
            if (_isCanRepectScan)
            {
                var recorded = _crud.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId && serialNos.Contains(n.SERIAL_NO)).Select(n => n.SERIAL_NO).ToList();
                _analyzeSerials = serialNos.Except(recorded).ToList();
            }
            else
            {
                // Without repeat-scan mode, any serial already recorded on the order throws.
                CheckSerialHistoryExist();
            }
            _invSerialService.SetSerialsProcessData(_analyzeSerials, _ownerId, _skuId);
            _invSerials = _invSerialService.InvSerials;
            // Stock serials are validated with the helper's default status check unless the caller
            // turns it off.
            if (isCheckInvSerial)
            {
                _invSerialService.CheckInvSerial();
            }
            // The pick quantity check is skipped when isCheck is false or ignoreQtyCheck is true.
            if (isCheck && !ignoreQtyCheck)
            {
                // Pick details must load before CheckSerialShippedQty, which sums their picked
                // quantities.
                SetPickDetail();
                CheckSerialShippedQty();
            }

            var histories = new List<shipping_serial_detail_history>();
            // Every serial gets a history row, even one not found in stock. That row starts empty
            // apart from the fields set below.
            foreach (var serialNo in _analyzeSerials)
            {
                var invSerial = _invSerials.FirstOrDefault(n => n.SERIAL_NO == serialNo);
                // For serials in stock, the row starts as a mapped copy of the stock serial's
                // fields.
                var history = invSerial == null ? new shipping_serial_detail_history() : WmsAutoMapper.Mapper.Map(invSerial, new shipping_serial_detail_history());
                // A fresh GUID per row is the key later used by Delete and the cancel methods.
                history.SERIAL_GUID = Guid.NewGuid().ToString();
                history.SERIAL_NO = serialNo;
                history.SHIPPING_ORDER_ID = _orderId;
                history.OWNER_ID = _ownerId;
                // Explicit SKU and property arguments override the values mapped from stock.
                history.SKU_ID = _skuId ?? history.SKU_ID;
                history.SKU_PROPERTY = skuProperty ?? history.SKU_PROPERTY;
                // A serial without a group becomes its own group, so GetSerialRelatedShipedQty
                // counts it on its own.
                history.SERIAL_NO_GROUP = history.SERIAL_NO_GROUP ?? serialNo;
                history.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.New;
                // The container, when given, is bound the same way BindingContainer does it.
                history.SSHD_UDF1 = shippingContainerId;
                _baseService.AutoFillModelData(history);
                histories.Add(history);
                if (invSerial != null)
                {
                    // As CancelScanSerial undoes it: a held serial (70) keeps its status and
                    // records the new one in SERIAL_UDF1.
                    if (invSerial.SERIAL_STATUS == InvSerialStatus.Hold)
                    {
                        invSerial.SERIAL_UDF1 = InvSerialStatus.WaitingShipping.ToString();
                    }
                    else
                    {
                        invSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                    }
                    _crud.Update(invSerial);
                }
            }
            // Skips the insert when repeat-scan mode filtered out every serial.
            if (histories.Any())
            {
                _crud.BatchInsert(histories.ToArray());
            }
            // As in CancelScanSerial, the changes persist here only when auto-commit is on.
            Commit();
        }

        private List<string> GetSerials(List<string> serialList)
        {
            // The stored history load only happens for a null list with IsSupportNoSerial. An
            // empty list is returned unchanged.
            if (serialList != null || !Options.IsSupportNoSerial)
            {
                return serialList;
            }

            // Also caches the loaded rows as _shippedSerials, so the later ShippedSerials reads
            // use them.
            _shippedSerials = GetSerials();
            return _shippedSerials.Select(n => n.SERIAL_NO).ToList();
        }

        /// <summary>
        /// Rows of the current order and SKU whose status equals _step, which CancelScanSerial sets
        /// to New.
        /// </summary>
        private List<shipping_serial_detail_history> GetSerials()
        {
            return _crud.GetQueryableByQuery<shipping_serial_detail_history>(d =>
                d.SHIPPING_ORDER_ID == _orderId && d.SKU_ID == _skuId &&
                d.SHIPPING_SERIAL_STATUS == _step).ToList();
        }


        /// <summary>
        /// Returns an error message instead of throwing. An empty string means every serial-managed
        /// SKU has scanned quantity equal to its picked quantity.
        /// </summary>
        private string CheckScanSkuByShip()
        {
            var result = string.Empty;
            // When scanning is optional, no quantity match is required.
            if (IsAllowWithoutScan)
            {
                return result;
            }

            // Picks are grouped by SKU so picked quantity is compared per SKU across all lines.
            var skuIdForShipping = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

            foreach (var item in skuIdForShipping)
            {
                var skuId = item.Key;
                // Example: picks of 3 and 2 give 5. History rows in group G1 with pack 2, plus two
                // ungrouped rows with pack 0, count 2 + 1 + 1 = 4. Since 4 differs from 5, a
                // message is returned.
                var qty = item.Value.Sum(n => n.PICKED_QTY);
                // SKUs not marked as serial-managed in _skuSerialProperty are not compared.
                if (YNC.Y == _skuSerialProperty.Find(n => skuId == n.SkuId).IsSerial)
                {
                    var scanSkuQty = Convert.ToInt32(qty);
                    var realSkuQty = GetSerialRelatedShipedQty(_shippedSerials.Where(n => n.SKU_ID == skuId).ToList());
                    if (scanSkuQty != realSkuQty)
                    {
                        return string.Format(C.R("Processor_Serial_000053"), _orderId, skuId, realSkuQty, scanSkuQty);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 只读模式
        /// </summary>
        /// <param name="searchParam"></param>
        public List<shipping_serial_detail_history> Search(SearchParameters searchParam)
        {
            //不能使用C.GetByPage，会引起发货加密错误问题
            return _crud.GetByPage<shipping_serial_detail_history>(searchParam, "", false).ToList();
        }

        /// <summary>
        /// Loads the New history rows of the order, optionally narrowed by SKU and serial numbers,
        /// into _shippedSerials, replacing any cached list.
        /// </summary>
        private void SetSerialHistory(List<string> serialList = null)
        {
            _shippedSerials = new List<shipping_serial_detail_history>();
            var searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(nameof(shipping_serial_detail_history.SHIPPING_ORDER_ID),
                    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, _orderId));

            if (!string.IsNullOrWhiteSpace(_skuId))
            {
                searchParameters.QueryModel.Items.Add(
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(nameof(shipping_serial_detail_history.SKU_ID),
                        Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, _skuId));
            }

            if (serialList != null && serialList.Count > 0)
            {
                searchParameters.QueryModel.Items.Add(
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(nameof(shipping_serial_detail_history.SERIAL_NO),
                        Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains, serialList.ToArray()));
            }

            // Only rows still in New status are candidates for shipping.
            searchParameters.QueryModel.Items.Add(
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(nameof(shipping_serial_detail_history.SHIPPING_SERIAL_STATUS),
                    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, ShippingOrderSerialStatus.New));

            // A fixed sort keeps page boundaries stable between requests.
            searchParameters.PageInfo.SortField = nameof(shipping_serial_detail_history.SHIPPING_ORDER_ID);
            searchParameters.PageInfo.PageSize = 1000;
            // Keeps reading pages of 1000 until a short page arrives. Example: 2500 rows read
            // 1000, 1000, 500. Exactly 2000 rows need a third, empty page to stop.
            while (true)
            {
                var details = Search(searchParameters);
                _shippedSerials.AddRange(details);
                if (details.Count < searchParameters.PageInfo.PageSize)
                {
                    break;
                }

                searchParameters.PageInfo.CurrentPage++;
            }
        }

        public void SaveShippingSerialDetail(List<shipping_detail_history> detailHistory, List<shipping_serial_detail_history> serialDetailHistory)
        {
            // Groups rows by SERIAL_NO_GROUP so a group of serials sharing one pack counts once.
            SaveShippingSerialDetail(detailHistory, serialDetailHistory.GroupBy(n => n.SERIAL_NO_GROUP).ToList());
        }

        /// <summary>
        ///保存发货信息时，自动调用此接口以序列号为主进行发货（目前暂时1：1关系）
        /// </summary>
        /// <param name="detailHistory">发货明细历史表的集合</param>
        /// <param name="serialDetailHistory">序列号发货信息历史表的集合</param>
        public void SaveShippingSerialDetail(List<shipping_detail_history> detailHistory, List<IGrouping<string, shipping_serial_detail_history>> serialDetailHistory)
        {
            // Quantity each serial counts for when its PACK_QTY is empty or zero.
            var packQty = 1;
            // With optional scanning and no scanned groups there is nothing to mark.
            if (IsAllowWithoutScan && serialDetailHistory.Count == 0)
            {
                return;
            }

            // With the quantity flag set, total shipped quantity must equal the scanned serial
            // quantity, or this throws before anything changes.
            if (_isCheckScanQty)
            {
                CheckScanQty(detailHistory, serialDetailHistory);
            }

            // Declared outside the loop, so each Delete call below receives the serials of this
            // history and of all earlier ones.
            var shippingSerialGuids = new List<string>();
            foreach (var history in detailHistory)
            {
                //提前赋值，避免传入引用对象的属性被修改
                decimal? shippedQty = history.SHIPPED_QTY;
                // Recomputed per history row, so a group whose rows were all marked Shipped for an
                // earlier history is no longer offered.
                var serialGroupHistory = serialDetailHistory
                    .Where(n => n.Any(a => a.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New)).ToList();

                // Leaves the loop over all remaining history rows, not just this one.
                if (serialGroupHistory.Count == 0)
                {
                    //根据订单、货品、序列号，未匹配到相应的数据，暂时忽略，上层已经检测
                    break;
                }

                foreach (var item in serialGroupHistory)
                {
                    // A keyed group counts as its first row's pack quantity, and an ungrouped set
                    // counts as the sum of its rows.
                    var packActualQty = GetSerialRelatedShipedQty(new List<IGrouping<string, shipping_serial_detail_history>> { item });

                    // A group is used only when it fits into the quantity this history still has
                    // to cover. Example: shipped 2 with three single serials of pack 0 marks the
                    // first two and stops. The third stays New.
                    if (!(shippedQty < packActualQty))
                    {
                        foreach (var serial in item)
                        {
                            if (serial.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New)
                            {
                                // Rows without a SKU name get their details filled from the
                                // shipping history through NonMap.
                                if (string.IsNullOrEmpty(serial.SKU_NAME))
                                {
                                    //和老业务逻辑保持一致，考虑交叉日期的序列号
                                    SCM.WMS7.DTO.AutoMapper.NonMap(history, serial, false, false);
                                }

                                // Links the serial to this shipping history row and order line and
                                // marks it Shipped.
                                serial.SDH_GUID = history.SHIPPING_HISTORY_ID;
                                serial.ORDER_LINE_ID = history.ORDER_LINE_ID.Value;
                                serial.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                                shippingSerialGuids.Add(serial.SERIAL_NO); //注意此处使用Serial No

                                // Empty or zero pack quantities count as 1, matching
                                // GetSerialRelatedShipedQty.
                                shippedQty -= (serial.PACK_QTY.GetValueOrDefault() == 0 ? packQty : serial.PACK_QTY);
                                if (shippedQty == 0)
                                {
                                    break;
                                }
                            }
                        }

                        if (shippedQty == 0)
                        {
                            break;
                        }
                    }
                }

                // Removes the shipped serials from stock for the owner and SKU of this history
                // row.
                _invSerialService.Delete(shippingSerialGuids, history.SKU_OWNER_ID, history.SKU_ID);
            }

            // Commits regardless of the auto-commit flag.
            _unitofWork.Commit();
        }

        private void CheckSerialHistoryExist()
        {
            // Loads every history row of the order in any status and replaces the cache with it.
            _shippedSerials = _crud.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId); //GOOD, table has property SHIPPING_ORDER_ID

            // Any match means the serial was already scanned or shipped on this order.
            var existSerails = _shippedSerials.Where(n => _analyzeSerials.Contains(n.SERIAL_NO)).Select(n => n.SERIAL_NO).ToList(); //GOOD, table has property SERIAL_NO

            if (existSerails.Count > 0)
            {
                //单号{0}， 货品{1}，序列号已经发货，请检查确认后再操作{2}!
                throw new BusinessException(string.Format(C.R("Processor_Serial_000048"), _orderId, _skuId, string.Join(",", existSerails)));
            }
        }

        /// <summary>
        /// Allowed count per SKU is picked quantity minus history rows already recorded for that
        /// SKU on the order. Example: picked 5 with 3 recorded allows 2, so scanning 3 stock
        /// serials of that SKU throws.
        /// </summary>
        private void CheckSerialShippedQty()
        {
            _shippedSerials = _crud.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId); //GOOD, table has property SHIPPING_ORDER_ID

            foreach (var item in _pickDetails.GroupBy(n => n.SKU_ID))
            {
                var skuId = item.Key;
                // Only serials found in stock are counted. SKUs absent from the pick details are
                // not checked.
                var lotInvSerials = _invSerials.Where(n => n.SKU_ID == skuId);
                var qty = item.Sum(n => n.PICKED_QTY) - _shippedSerials.Where(n => n.SKU_ID == skuId).Count();
                if (lotInvSerials.Count() > qty)
                {
                    //SKU_ID为：{0}的货品 库存序列号为:{1}->总数量:{2}，超过拣货明细对应的拣货数量{3}。
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000054"), skuId, string.Join(",", lotInvSerials.Select(n => n.SERIAL_NO)), lotInvSerials.Count(), qty.GetValueOrDefault().ToString("F0")));
                }
            }
        }

        private void CheckSerialControl()
        {
            var serialControl = _invSerialService.Owner.SERIAL_CONTROL;

            _invSerials = _invSerialService.InvSerials;
            switch (serialControl)
            {
                case "10":
                    //数量的判断方式按照：货主、货品、尝试批次、位置四个维度分组，如果库存有四大维度的序列号且实际总量超过与拣货总数不匹配，提示超出
                    foreach (var item in _invSerials.GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.LOC, n.KEY_LOT }))
                    {
                        var existQty = ShippedSerials.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID && n.LOC == item.Key.LOC && n.KEY_LOT == item.Key.KEY_LOT).Count();
                        var qty = (decimal)item.Count();
                        var needQty = decimal.Subtract(_pickDetails.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID && n.LOC == item.Key.LOC && n.KEY_LOT == item.Key.KEY_LOT).Sum(n => n.PICKED_QTY).GetValueOrDefault(), existQty);
                        if (qty > needQty)
                        {
                            //序列号数量超出实际拣货数量，请检查实际拣货数量
                            throw new BusinessException(C.R("Processor_Serial_000055"));
                        }
                    }
                    break;

                case "20":
                    //数量的判断方式按照：货主、货品、尝试批次三个维度分组，如果库存有四大维度的序列号且实际总量超过与拣货总数不匹配，提示超出
                    foreach (var item in _invSerials.GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.KEY_LOT }))
                    {
                        var existQty = ShippedSerials.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID && n.KEY_LOT == item.Key.KEY_LOT).Count();
                        var qty = (decimal)item.Count();
                        var needQty = decimal.Subtract(_pickDetails.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID && n.KEY_LOT == item.Key.KEY_LOT).Sum(n => n.PICKED_QTY).GetValueOrDefault(), existQty);
                        if (qty > needQty)
                        {
                            //序列号数量超出实际拣货数量，请检查实际拣货数量
                            throw new BusinessException(C.R("Processor_Serial_000056"));
                        }
                    }
                    break;

                case "30":
                    //数量的判断方式按照：货主、货品、位置三个维度分组，如果库存有四大维度的序列号且实际总量超过与拣货总数不匹配，提示超出
                    foreach (var item in _invSerials.GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.LOC }))
                    {
                        var existQty = ShippedSerials.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID && n.LOC == item.Key.LOC).Count();
                        var qty = (decimal)item.Count();
                        var needQty = decimal.Subtract(_pickDetails.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID && n.LOC == item.Key.LOC).Sum(n => n.PICKED_QTY).GetValueOrDefault(), existQty);

                        if (qty > needQty)
                        {
                            //序列号数量超出实际拣货数量，请检查实际拣货数量
                            throw new BusinessException(C.R("Processor_Serial_000057"));
                        }
                    }
                    break;

                default:
                    //规避序列号对应的同一批次批属性只能设置一个序列号问题，此处取消了批属性，按照货主货品维度对比数量
                    foreach (var item in _invSerials.GroupBy(n => new { n.OWNER_ID, n.SKU_ID }))
                    {
                        var existQty = ShippedSerials.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID).Count();
                        var qty = (decimal)item.Count();
                        var needQty = decimal.Subtract(_pickDetails.Where(n => n.OWNER_ID == item.Key.OWNER_ID && n.SKU_ID == item.Key.SKU_ID).Sum(n => n.PICKED_QTY).GetValueOrDefault(), existQty);
                        if (qty > needQty)
                        {
                            //序列号数量超出实际拣货数量，请检查实际拣货数量
                            throw new BusinessException(C.R("Processor_Serial_000058"));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Throws when the resolved serial list is empty.
        /// </summary>
        private void CheckHasSerials(List<string> serialList)
        {
            var serial = ShippedSerials.Where(d => _analyzeSerials.Contains(d.SERIAL_NO) && d.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped).ToList();

            if (serialList.Count == 0)
            {
                throw new BusinessException(C.R(C.R("SHIPPING_ORDER_ID") + "[" + _orderId + "]" + "没有需要取消的序列号"));
            }
        }

        /// <summary>
        /// Any of the current serials already in Shipped status blocks cancelling the scan and is
        /// named in the message.
        /// </summary>
        private void CheckSerialIsShipped()
        {
            var serial = ShippedSerials.Where(d => _analyzeSerials.Contains(d.SERIAL_NO) && d.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped).ToList();
            if (serial.Count() > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000059"), string.Join(",", serial.Select(n => n.SERIAL_NO))));
            }
        }

        /// <summary>
        /// Compares total SHIPPED_QTY across all history rows with the serial quantity of all
        /// groups. The first history row supplies the order and SKU for the message.
        /// </summary>
        private void CheckScanQty(List<shipping_detail_history> detailHistory, IEnumerable<IGrouping<string, shipping_serial_detail_history>> serialDetailHistoryGroup)
        {
            // Optional scanning means no quantity comparison.
            if (IsAllowWithoutScan)
            {
                return;
            }

            // Example: two histories shipping 2 and 3 total 5. Five single serials of pack 0 also
            // make 5 and pass, while four would throw.
            var shippedQty = detailHistory.Sum(n => n.SHIPPED_QTY);
            var serialRelatedShippedQty = GetSerialRelatedShipedQty(serialDetailHistoryGroup);

            //此处注意SN管理，无法校验
            if (shippedQty != serialRelatedShippedQty)
            {
                var history = detailHistory.First();
                throw new BusinessException(string.Format(C.R("Processor_Serial_000060"), history.SHIPPING_ORDER_ID, history.SKU_ID));
            }
        }

        /// <summary>
        /// 按照货品维度获取序列号的相关信息
        /// </summary>
        /// <returns></returns>
        public List<SkuGroupShippingOrderDetail> GetSkuGroupShippingOrderDetail()
        {
            var result = new List<SkuGroupShippingOrderDetail>();
            var orderDetails = _crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == _orderId); //good, table has property SHIPPING_ORDER_ID

            // Without a current SKU, every SKU on the order is summarised.
            var skuIds = string.IsNullOrWhiteSpace(_skuId) ? orderDetails.Select(n => n.SKU_ID).Distinct().ToList() : new List<string> { _skuId };
            // History rows in any status are read in pages of 1000, sorted by SKU, until a short
            // page arrives.
            var shippedSerialDetailHis = new List<shipping_serial_detail_history>();
            var searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(nameof(shipping_serial_detail_history.SHIPPING_ORDER_ID),
                    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, _orderId)); //good, table has property

            searchParameters.QueryModel.Items.Add(
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(nameof(shipping_serial_detail_history.SKU_ID),
                    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains, skuIds.ToArray())); //good, table has property

            //此处注意分页大小，GetAll不能使用
            searchParameters.PageInfo.SortField = nameof(shipping_serial_detail_history.SKU_ID);
            searchParameters.PageInfo.PageSize = 1000;
            while (true)
            {
                var details = Search(searchParameters);
                shippedSerialDetailHis.AddRange(details);
                if (details.Count < searchParameters.PageInfo.PageSize)
                {
                    break;
                }

                searchParameters.PageInfo.CurrentPage++;
            }

            // The helper must be given these SKUs before GetReceiptSkuProperty can return their
            // properties.
            _invSerialService.SetProcessData(_ownerId, skuIds, string.Empty);
            var skuSerialProperty = _invSerialService.GetReceiptSkuProperty();
            var skus = _crud.GetByQuery<sku>(n => skuIds.Contains(n.SKU_ID) && n.OWNER_ID == _ownerId); //goods, sku has property SKU_ID

            foreach (var skuProperty in skuSerialProperty)
            {
                var skuId = skuProperty.SkuId;
                var skuOrders = orderDetails.Where(n => n.SKU_ID == skuId);
                var sku = skus.First(n => n.SKU_ID == skuId);
                // The first order line of the SKU supplies the order ID, external ID and SKU name.
                var order = skuOrders.First();
                result.Add(new SkuGroupShippingOrderDetail
                {
                    SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID,
                    OWNER_ID = _ownerId,
                    IS_SERIAL = skuProperty.IsSerial,
                    SKU_ID = skuProperty.SkuId,
                    SKU_NAME = order.SKU_NAME,
                    SKU_SPEC = sku == null ? "" : sku.SKU_SPEC,
                    ORDER_QTY = skuOrders.Sum(n => n.ORDER_QTY),
                    ALLOCATED_QTY = skuOrders.Sum(n => n.ALLOCATED_QTY),
                    ORIGINAL_QTY = skuOrders.Sum(n => n.ORIGINAL_QTY),
                    PREALLOCATED_QTY = skuOrders.Sum(n => n.PREALLOCATED_QTY),
                    REP_QTY = skuOrders.Sum(n => n.REP_QTY),
                    PICKED_QTY = skuOrders.Sum(n => n.PICKED_QTY),
                    REP_CONFIRM_QTY = skuOrders.Sum(n => n.REP_CONFIRM_QTY),
                    REVIEWED_QTY = skuOrders.Sum(n => n.REVIEWED_QTY),
                    SHIPPED_QTY = skuOrders.Sum(n => n.SHIPPED_QTY),
                    STOCKUP_QTY = skuOrders.Sum(n => n.STOCKUP_QTY),
                    SCAN_QTY = shippedSerialDetailHis.Count(n => n.SKU_ID == skuId)
                });
            }
            return result;
        }

        /// <summary>
        /// Cancels scanned serials identified by history row GUIDs. The order must exist, and at
        /// least one row must match.
        /// </summary>
        public void Delete(List<string> serialGuids)
        {
            CheckOrderExist();
            _shippedSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => serialGuids.Contains(n.SERIAL_GUID)).ToList(); //GOOD, table has property SERIAL_GUID

            if (!_shippedSerials.Any())
            {
                throw new BusinessException(C.R("序列号" + string.Join(",", serialGuids) + ",数据不存在或已删除"));
            }
            _analyzeSerials = _shippedSerials.Select(n => n.SERIAL_NO).ToList();
            var first = _shippedSerials.First();
            // Owner and SKU are taken from the first matching row and used for the whole
            // cancellation.
            _ownerId = first.OWNER_ID;
            _skuId = first.SKU_ID;
            // N skips the stock status check. Only New rows of the current order are deleted by
            // CancelScanSerial.
            CancelScanSerial(_analyzeSerials, YNC.N);
        }

        /// <summary>
        /// Throws when ShippingOrder cannot be loaded for the current order ID.
        /// </summary>
        private void CheckOrderExist()
        {
            if (ShippingOrder == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000061"), _orderId));
            }
        }

        private void CheckOrderStatus()
        {
            if ((_shippingOrder.TOTAL_SHIPPED_QTY ?? 0) > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000062"), _orderId));
            }
        }

        /// <summary>
        /// 发货时增加序列号信息
        /// </summary>
        /// <param name="historyModel"></param>
        /// <param name="shippingSerialList"></param>
        public void SaveShippingSerialDetail(shipping_detail_history historyModel, List<string> shippingSerialList = null)
        {
            // Quantity each serial counts for when PACK_QTY is not positive.
            var packQty = 1;
            // The history row replaces the current SKU, owner and serial list, so the
            // ShippedSerials lookup below uses them.
            _skuId = historyModel.SKU_ID;
            _ownerId = historyModel.SKU_OWNER_ID;
            _analyzeSerials = shippingSerialList;

            // With setting SYS-LP-10001 switched off for the owner, serials must also match the
            // history row's SKU property.
            var isProcessPackQty = !CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-LP-10001", _ownerId);

            if (isProcessPackQty)
            {
                // ShippedSerials reloads only when _shippedSerials is null, so rows cached by an
                // earlier call on this instance are reused and narrowed here.
                _shippedSerials = ShippedSerials.Where(n => n.SKU_PROPERTY == historyModel.SKU_PROPERTY).ToList();
            }
            else
            {
                _shippedSerials = ShippedSerials;
            }

            // The narrowed list replaces the cache and only keeps rows of this order, owner and
            // SKU.
            _shippedSerials = _shippedSerials.Where(n => n.SHIPPING_ORDER_ID == historyModel.SHIPPING_ORDER_ID && n.OWNER_ID == _ownerId && n.SKU_ID == _skuId).ToList();
            if (_shippedSerials == null || !_shippedSerials.Any())
            {
                // No serials is accepted when scanning is optional. Otherwise the error names the
                // order, the SKU and, if used, the property filter.
                if (IsAllowWithoutScan)
                {
                    return;
                }
                string filter = null;
                if (isProcessPackQty)
                {
                    filter = "，货品属性：" + historyModel.SKU_PROPERTY;
                }
                throw new BusinessException(C.R("单号：" + historyModel.SHIPPING_ORDER_ID + "，货品：" + historyModel.SKU_ID + filter + "，无可发货的序列号信息"));
            }

            //提前赋值，避免传入引用对象的属性被修改
            decimal? shippedQty = historyModel.SHIPPED_QTY;
            // Only rows with status 10 are marked here.
            var serials = _shippedSerials.Where(q => q.SHIPPING_SERIAL_STATUS == 10).ToList();
            var serialsNo = serials.Select(n => n.SERIAL_NO).ToList();
            // Serials still in stock are looked up so rows without a stock serial can be told
            // apart.
            _invSerialService.SetSerialsProcessData(serialsNo, _ownerId, _skuId);
            var invSerials = _invSerialService.InvSerials;
            var shippingSerialNos = new List<string>();
            // Rows are taken in list order while they fit into the remaining shipped quantity.
            // Example: shipped 3 with four rows of pack 0 marks the first three and stops.
            foreach (var item in serials)
            {
                if (!(shippedQty < item.PACK_QTY))
                {
                    // Rows whose serial is no longer in stock are passed with the history row to
                    // NonMap.
                    if (!invSerials.Any(n => n.SERIAL_NO == item.SERIAL_NO))
                    {
                        SCM.WMS7.DTO.AutoMapper.NonMap(item, historyModel, false, false);
                    }

                    item.SDH_GUID = historyModel.SHIPPING_HISTORY_ID;
                    item.ORDER_LINE_ID = historyModel.ORDER_LINE_ID.Value;
                    // Marks the row with status 30, linked to this history and order line.
                    item.SHIPPING_SERIAL_STATUS = 30;
                    shippingSerialNos.Add(item.SERIAL_NO);
                    shippedQty -= (item.PACK_QTY > 0 ? item.PACK_QTY : packQty);
                    if (shippedQty == 0)
                    {
                        break;
                    }
                }
            }

            // Stock serials are deleted only when at least one row was marked.
            if (shippingSerialNos.Any())
            {
                _invSerialService.Delete(shippingSerialNos, _ownerId, _skuId);
            }
            // Commits regardless of the auto-commit flag.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 根据订单索引取消已发货数据和序列号
        /// </summary>
        /// <param name="serialGuids"></param>
        public void CancelShippingSerial(List<string> serialGuids)
        {
            // An empty GUID list and GUIDs that match no row are both rejected before any change.
            if (serialGuids == null || serialGuids.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Serial_000064"));
            }

            var shippingSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => serialGuids.Contains(n.SERIAL_GUID)).ToList(); //good, table has property SERIAL_GUID
            if (shippingSerials.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000065"), string.Join(",", serialGuids)));
            }

            // The whole shipped-serial cancellation runs in one read-committed transaction.
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    CancelSerialShipped(shippingSerials);
                    transaction.Commit();
                }
                catch (Exception)
                {
                    // The unit of work is reset before rollback so no pending changes are
                    // committed later. A failed rollback is only logged, and the original
                    // exception is rethrown.
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception rbEx)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogError(rbEx);
                    }
                    //快速取消已发货数据和序列号入口
                    throw;
                }
            }
        }

        /// <summary>
        /// 异步取消已发货数据和序列号
        /// </summary>
        /// <param name="serialGuids"></param>
        /// <exception cref="BusinessException"></exception>
        public void CancelAsyncShippedSerialNo(List<string> serialGuids)
        {
            if (serialGuids == null || serialGuids.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Serial_000064"));
            }

            var shippingSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => serialGuids.Contains(n.SERIAL_GUID)).ToList(); //GOOD, table has property SERIAL_GUID
            if (shippingSerials.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000065"), string.Join(",", serialGuids)));
            }

            //Note:异步任务只处理序列号的发货信息，因为需要详细逻辑处理发货操作，待处理完毕后会删除序列号历史表数据，优化逻辑时需要整体修改
            if (_crud.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId).Any())
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000068"), _orderId));
            }

            var sqls = new List<(string Sql, object[] Parameters)>();

            // Pick details are looked up by the serials' SDH_GUID values, matched against PICK_ID.
            var detailGuids = shippingSerials.Select(n => n.SDH_GUID).Distinct().ToList();
            var lineids = shippingSerials.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
            var pickDetails = _crud.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, detailGuids);
            var shippingOrderDetails = _crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == _orderId && lineids.Contains(n.LINE_ID));

            // One order-line update is built per order line, using the sum of the serials' pack
            // quantities.
            foreach (var detail in shippingSerials.GroupBy(n => n.ORDER_LINE_ID))
            {
                var tempQty = detail.Sum(n => n.PACK_QTY).GetValueOrDefault();
                var shippingOrderDetail = shippingOrderDetails.First(n => n.LINE_ID == detail.Key);

                var originOrderStatusSC = shippingOrderDetail.ORDER_STATUS_SC;
                var shippedQty = shippingOrderDetail.SHIPPED_QTY.GetValueOrDefault();

                // Status order matters. Shipped quantity left over keeps the line PartShipped.
                // Otherwise the line becomes Picked if picked plus cancelled equals ordered,
                // Allocated if fully allocated, and PartPicked in all other cases. Example:
                // ordered 10, shipped 10, cancelling 4 gives PartShipped. Cancelling all 10 with 0
                // picked gives Picked.
                if (shippedQty > tempQty)//必须先判断此数值
                {
                    originOrderStatusSC = OrderStatus.PartShipped;
                }
                else if (CommonMethod.GetDecPlus(tempQty, shippingOrderDetail.PICKED_QTY) == shippingOrderDetail.ORDER_QTY)
                {
                    originOrderStatusSC = OrderStatus.Picked;
                }
                else if (shippingOrderDetail.ALLOCATED_QTY == shippingOrderDetail.ORDER_QTY)
                {
                    originOrderStatusSC = OrderStatus.Allocated;
                }
                else
                {
                    originOrderStatusSC = OrderStatus.PartPicked;
                }

                // New picked quantity is the smaller of the CommonMethod.GetDecReduce result for
                // shipped and allocated and the picked quantity plus the cancelled quantity,
                // floored at zero.
                var needQty = Math.Min(CommonMethod.GetDecReduce(shippingOrderDetail.SHIPPED_QTY, shippingOrderDetail.ALLOCATED_QTY), CommonMethod.GetDecPlus(shippingOrderDetail.PICKED_QTY, tempQty));
                needQty = needQty < 0 ? 0 : needQty;

                // The WHERE clause repeats the picked, shipped and allocated values just read. If
                // the row changed meanwhile, no row is updated and the batch fails below.
                sqls.Add(($@" UPDATE shipping_order_detail  SET PICKED_QTY={needQty},SHIPPED_QTY=SHIPPED_QTY-{tempQty},ORDER_STATUS_SC= {originOrderStatusSC}  WHERE SHIPPING_ORDER_ID={{0}} AND LINE_ID={shippingOrderDetail.LINE_ID} AND PICKED_QTY={shippingOrderDetail.PICKED_QTY} AND SHIPPED_QTY={shippingOrderDetail.SHIPPED_QTY} AND ALLOCATED_QTY={shippingOrderDetail.ALLOCATED_QTY} ", new object[] { shippingOrderDetail.SHIPPING_ORDER_ID }));
                // Per pick detail, ASYNC_QTY drops by the cancelled quantity, and PICK_UDF10 is
                // cleared only when that cancels the whole async quantity.
                foreach (var pickInfo in detail.GroupBy(n => n.SDH_GUID))
                {
                    var pickDetail = pickDetails.First(n => n.PICK_ID == pickInfo.Key);
                    var qty = pickInfo.Sum(n => n.PACK_QTY).GetValueOrDefault();

                    sqls.Add(($@" UPDATE shipping_pick_detail  SET PICK_UDF10=(CASE WHEN ASYNC_QTY={qty} THEN NULL ELSE PICK_UDF10 END),ASYNC_QTY=ASYNC_QTY-{qty} WHERE PICK_ID={{0}} AND PICKED_QTY={pickDetail.PICKED_QTY} AND SHIPPED_QTY={pickDetail.SHIPPED_QTY} AND ALLOCATED_QTY={pickDetail.ALLOCATED_QTY} AND  ASYNC_QTY={pickDetail.ASYNC_QTY} ", new object[] { pickDetail.PICK_ID }));
                }
                // Updates the status in memory as well, so the tracked entity matches the SQL.
                shippingOrderDetail.ORDER_STATUS_SC = originOrderStatusSC;
            }

            var needTotalQty = shippingSerials.Sum(n => n.PACK_QTY).GetValueOrDefault();
            var originTotalStatusSC = ShippingOrder.ORDER_STATUS_SC;

            if (needTotalQty == ShippingOrder.TOTAL_SHIPPED_QTY)
            {
                originTotalStatusSC = ShippingOrder.TOTAL_ALLOCATED_QTY > 0 ? OrderStatus.PartPicked : OrderStatus.Picked;
            }
            // The header status follows the same order of rules as the lines, using the order
            // totals and the total cancelled pack quantity.
            if (ShippingOrder.TOTAL_SHIPPED_QTY > needTotalQty)
            {
                originTotalStatusSC = OrderStatus.PartShipped;
            }
            else if (CommonMethod.GetDecPlus(needTotalQty, ShippingOrder.TOTAL_PICKED_QTY) == ShippingOrder.TOTAL_ORDER_QTY)
            {
                originTotalStatusSC = OrderStatus.Picked;
            }
            else if (ShippingOrder.TOTAL_ALLOCATED_QTY == ShippingOrder.TOTAL_ORDER_QTY)
            {
                originTotalStatusSC = OrderStatus.Allocated;
            }
            else
            {
                originTotalStatusSC = OrderStatus.PartPicked;
            }
            var totalPickedQty = Math.Min(CommonMethod.GetDecReduce(ShippingOrder.TOTAL_SHIPPED_QTY, ShippingOrder.TOTAL_ALLOCATED_QTY), CommonMethod.GetDecPlus(ShippingOrder.TOTAL_PICKED_QTY, needTotalQty));
            totalPickedQty = totalPickedQty < 0 ? 0 : totalPickedQty;
            // The header update is guarded by the totals just read, in the same way as the line
            // updates.
            sqls.Add(($@" UPDATE shipping_order SET TOTAL_PICKED_QTY={totalPickedQty},TOTAL_SHIPPED_QTY=TOTAL_SHIPPED_QTY-{needTotalQty},ORDER_STATUS_SC= {originTotalStatusSC}  WHERE SHIPPING_ORDER_ID={{0}} AND TOTAL_SHIPPED_QTY= {ShippingOrder.TOTAL_SHIPPED_QTY} AND TOTAL_PICKED_QTY={ShippingOrder.TOTAL_PICKED_QTY} AND TOTAL_ALLOCATED_QTY={ShippingOrder.TOTAL_ALLOCATED_QTY} ", new object[] { _orderId }));
            // Builds one placeholder per GUID. Example: three GUIDs give IN ({0},{1},{2}) with the
            // GUIDs as parameters. Every listed row is deleted, processed or not.
            sqls.Add(($" DELETE FROM SHIPPING_SERIAL_DETAIL_HISTORY WHERE SERIAL_GUID IN ({string.Join(",", serialGuids.Select((guid, index) => "{" + index + "}"))}) ", serialGuids.Cast<object>().ToArray()));// 包括已处理与未处理的序列号

            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();

                    foreach (var sql in sqls)
                    {
                        // A statement that affects no rows means the data changed since it was
                        // read, so the whole batch is rolled back.
                        if (_crud.ExecuteSqlCommand(sql.Sql, sql.Parameters) == 0)
                        {
                            throw new BusinessException(string.Format(C.R("Processor_Serial_000069"), C.R("SSDH_CancelAsyncShippedSerialNo")));
                        }
                    }
                    // The status is captured before reload, so the progress update sees the old
                    // and new status.
                    var srcOrderStatusSC = ShippingOrder.ORDER_STATUS_SC;
                    // Reloading picks up the totals and status written by the raw SQL.
                    _crud.Reload(ShippingOrder);
                    var  msg= outboundCommonMethod.UpdateShippingOrderProcess(_orderId, ShippingOrder, srcOrderStatusSC, ShippingOrder.ORDER_STATUS_SC, OrderOptionStep.Shipping, _unity);
                    // A non-empty message from the progress update aborts and rolls back
                    // everything.
                    if (!string.IsNullOrEmpty(msg))
                    {
                        throw new BusinessException(msg);
                    }
                    // The unit of work commits before the transaction, so tracked changes are
                    // written inside it.
                    _unitofWork.Commit();
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    try
                    {
                        // Reset drops pending tracked changes. A failed rollback is logged at
                        // debug level, and the original exception is logged and rethrown.
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception imp)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(imp.Message);
                    }

                    LogExExt.LogError(exception);
                    throw exception;
                }
            }
        }

        /// <summary>
        /// 取消已爆单数据和序列号
        /// </summary>
        /// <param name="serialGuids"></param>
        public void CancelSerialReview(List<string> serialGuids)
        {
            // Null, empty or unmatched GUID lists are rejected before CancelSerialReviewed runs.
            if (serialGuids == null || serialGuids.Count <= 0)
            {
                throw new BusinessException(C.R("Processor_Serial_000064"));
            }

            var shippingSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => serialGuids.Contains(n.SERIAL_GUID)).ToList();//good, table has property SERIAL_GUID
            if (shippingSerials.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000065"), string.Join(",", serialGuids)));
            }

            CancelSerialReviewed(shippingSerials);
        }

        //用于出库单跳转出货
        public void CancelDetailReview(string shippingOrderId, string lineids)
        {
            // Line IDs come as a comma-separated string and are compared with each pick's
            // ORDER_LINE_ID converted to text.
            var orderLineids = lineids.Split(',').ToList();
            var t = _unitofWork.DataContext.Database.BeginTransaction();

            // All picks are reversed in one transaction. Any error rolls it back and is rethrown
            // as a BusinessException carrying the original message.
            try
            {
                foreach (var item in _crud.GetQueryableByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && orderLineids.Contains(x.ORDER_LINE_ID.Value.ToString()) && x.ORDER_LINE_ID.HasValue).ToList())
                {
                    // Header and line are reread for every pick, so each pick sees the totals
                    // saved by the previous one.
                    var shippingOrder = _crud.GetByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
                    var shippingOrderDetail = _crud.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.LINE_ID == item.ORDER_LINE_ID).FirstOrDefault();

                    // The header drops by the pick's reviewed quantity. It becomes Picked when
                    // nothing reviewed is left, and PartReviewed otherwise.
                    shippingOrder.TOTAL_REVIEWED_QTY -= item.REVIEWED_QTY;

                    if (shippingOrder.TOTAL_REVIEWED_QTY == 0)
                    {
                        shippingOrder.ORDER_STATUS_SC = OrderStatus.Picked;
                    }
                    else
                    {
                        shippingOrder.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                    }

                    _crud.Update(shippingOrder);

                    // The order line and the pick both lose the pick's full reviewed quantity and
                    // are set to Picked.
                    shippingOrderDetail.REVIEWED_QTY -= item.REVIEWED_QTY;
                    shippingOrderDetail.ORDER_STATUS_SC = OrderStatus.Picked;
                    _crud.Update(shippingOrderDetail);

                    item.REVIEWED_QTY -= item.REVIEWED_QTY;
                    item.ORDER_STATUS_SC = OrderStatus.Picked;
                    _crud.Update(item);

                    // Each pick is committed before the process update, which reads the saved
                    // state.
                    _unitofWork.Commit();

                    UpdateStatusAndProcess(shippingOrder);
                }

                t.Commit();
            }
            catch (Exception exceptin)
            {
                t.Rollback();
                throw new BusinessException(exceptin.Message);
            }
            finally
            {
                t.Dispose();
            }
        }

        /// <summary>
        /// 取消已拣货的数据的爆单操作
        /// </summary>
        /// <param name="serialHistoryDetails"></param>
        /// <exception cref="BusinessException"></exception>
        public void CancelSerialReviewed(List<shipping_serial_detail_history> serialHistoryDetails)
        {
            var packQty = 1;
            // At least one row must have status 10. Rows in other statuses are skipped in the
            // loop.
            if (!serialHistoryDetails.Any(s => s.SHIPPING_SERIAL_STATUS == 10))
            {
                throw new BusinessException(C.R("Outbound_001218！"));
            }

            // With automatic change detection off, each changed entity is passed to _crud.Update
            // explicitly.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            var t = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                // The header comes from the current order ID, not from the rows. It must be
                // PartReviewed, Reviewed or PartShipped.
                var shippingOrder = _crud.GetByID<shipping_order>(_orderId);
                if (shippingOrder != null && shippingOrder.ORDER_STATUS_SC != OrderStatus.PartReviewed && shippingOrder.ORDER_STATUS_SC != OrderStatus.Reviewed && shippingOrder.ORDER_STATUS_SC != OrderStatus.PartShipped)
                {
                    throw new BusinessException(C.R("Outbound_001219"));
                }
                foreach (var item in serialHistoryDetails)
                {
                    if (item.SHIPPING_SERIAL_STATUS == 10)
                    {
                        // The first reviewed pick detail for the row's order and SKU is used,
                        // which is the lowest order line.
                        var shippingPickDetils = GetPickDetailBySerialHistory(item).ToList();
                        if (shippingPickDetils == null || shippingPickDetils.Count <= 0)
                        {
                            throw new BusinessException(C.R("根据当前序列号明细" + item.SERIAL_GUID + "找不到对应的拣货明细数据"));
                        }
                        var shippingPickDetilModel = shippingPickDetils.FirstOrDefault();
                        // Reviewed quantities are only reduced when the pick is still in a
                        // reviewed status. A pick with reviewed quantity 0 throws.
                        if (shippingPickDetilModel.ORDER_STATUS_SC == OrderStatus.PartReviewed || shippingPickDetilModel.ORDER_STATUS_SC == OrderStatus.Reviewed)
                        {
                            if (shippingPickDetilModel.REVIEWED_QTY == 0)
                            {
                                throw new BusinessException(string.Format(C.R("Outbound_001221"), shippingPickDetilModel.ORDER_LINE_ID));
                            }

                            // Each serial reverses one unit. The pick becomes Picked at 0 and
                            // stays PartReviewed above 0.
                            shippingPickDetilModel.REVIEWED_QTY -= packQty;
                            if (shippingPickDetilModel.REVIEWED_QTY == 0)
                            {
                                shippingPickDetilModel.ORDER_STATUS_SC = OrderStatus.Picked;
                            }
                            else if (shippingPickDetilModel.REVIEWED_QTY > 0)
                            {
                                shippingPickDetilModel.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                            }

                            _crud.Update(shippingPickDetilModel);

                            // The matching order line must still have reviewed quantity. It then
                            // loses one unit with the same status rule.
                            var shippingOrderDetailList = _crud.Get<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingPickDetilModel.SHIPPING_ORDER_ID && s.LINE_ID == shippingPickDetilModel.ORDER_LINE_ID);
                            if (shippingOrderDetailList.REVIEWED_QTY == 0)
                            {
                                throw new BusinessException(string.Format(C.R("Outbound_001222"), shippingPickDetilModel.ORDER_LINE_ID));
                            }
                            shippingOrderDetailList.REVIEWED_QTY -= packQty;
                            if (shippingOrderDetailList.REVIEWED_QTY > 0)
                            {
                                shippingOrderDetailList.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                            }
                            else if (shippingOrderDetailList.REVIEWED_QTY == 0)
                            {
                                shippingOrderDetailList.ORDER_STATUS_SC = OrderStatus.Picked;
                            }

                            shippingOrder.TOTAL_REVIEWED_QTY -= packQty;
                            // The header changes status only while picked total exceeds reviewed
                            // total. Example: picked 5, reviewed 3 becomes 2 and PartReviewed.
                            // Reviewed 1 becomes 0 and Picked.
                            if (shippingOrder.TOTAL_PICKED_QTY > shippingOrder.TOTAL_REVIEWED_QTY && shippingOrder.TOTAL_REVIEWED_QTY != 0)
                            {
                                shippingOrder.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                            }
                            else if (shippingOrder.TOTAL_PICKED_QTY > shippingOrder.TOTAL_REVIEWED_QTY && shippingOrder.TOTAL_REVIEWED_QTY == 0)
                            {
                                shippingOrder.ORDER_STATUS_SC = OrderStatus.Picked;
                            }
                            _crud.Update(shippingOrderDetailList);
                            _crud.Update(shippingOrder);
                        }

                        // The stock serial, when found by serial number alone, is set to status
                        // 10.
                        var invSerial = _crud.Get<inv_serial>(i => i.SERIAL_NO == item.SERIAL_NO);
                        if (invSerial != null)
                        {
                            invSerial.SERIAL_STATUS = 10;
                            _crud.Update(invSerial);
                        }
                        // The reversed history row is deleted by its GUID.
                        _crud.BatchDelete<shipping_serial_detail_history>(s => s.SERIAL_GUID == item.SERIAL_GUID);
                    }

                    // Commits after each row, so later rows reread the saved quantities.
                    _unitofWork.Commit();
                }
                // The process progress is adjusted once, from the header's final status.
                UpdateStatusAndProcess(shippingOrder);

                t.Commit();
            }
            catch (Exception exceptin)
            {
                t.Rollback();
                throw new BusinessException(exceptin.Message);
            }
        }

        //更新进度明细
        private void updateProcess(string shippingOrderId, int currentStatus, int status)
        {
            var shippingProcessList = _crud.GetByQuery<shipping_process_list>(d => d.ORDER_ID == shippingOrderId);
            foreach (var item in shippingProcessList)
            {
                if (item.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed && item.PROCESS_STATUS == currentStatus)
                {
                    item.PROCESS_STATUS = status;
                    item.EXECUTE_E_DATE = null;
                    CommonMethod.AutoFillModelData(item, _unity);
                    _crud.Update(item);
                    break;
                }
            }

            // The flow is recomputed from the process list as changed above.
            var processModel = _crud.Get<shipping_process>(d => d.ORDER_ID == shippingOrderId);
            if (processModel != null)
            {
                //根据执行的进度重算流程
                processModel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrderId,
                    processModel.ORDER_OPERATION_FLOW, shippingProcessList, "OT");//理货流程

                _crud.Update(processModel);
            }

            _unitofWork.Commit();
        }

        //更新单头的状态和进度
        private void UpdateStatusAndProcess(shipping_order shippingOrderModel)
        {
            // A partly reviewed order sets a Reviewed step that was Complete back to Processing.
            if (shippingOrderModel.ORDER_STATUS_SC == OrderStatus.PartReviewed)
            {
                if (shippingOrderModel.TOTAL_PICKED_QTY > shippingOrderModel.TOTAL_REVIEWED_QTY && shippingOrderModel.TOTAL_REVIEWED_QTY > 0)
                {
                    //更新进度状态(理货全部完成->理货进行中)
                    updateProcess(shippingOrderModel.SHIPPING_ORDER_ID, ProcessStatus.Complete, ProcessStatus.Processing);
                }
            }
            // An order back at Picked with nothing reviewed resets the Reviewed step to New,
            // whether it was Processing or Complete.
            if (shippingOrderModel.ORDER_STATUS_SC == OrderStatus.Picked)
            {
                if (shippingOrderModel.TOTAL_PICKED_QTY > shippingOrderModel.TOTAL_REVIEWED_QTY && shippingOrderModel.TOTAL_REVIEWED_QTY == 0)
                {
                    //取消复重复合流程
                    var processList = _crud.GetByQuery<shipping_process_list>(d => d.ORDER_ID == shippingOrderModel.SHIPPING_ORDER_ID);

                    foreach (var item in processList)
                    {
                        if (item.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed && item.PROCESS_STATUS == ProcessStatus.Processing)
                        {
                            updateProcess(shippingOrderModel.SHIPPING_ORDER_ID, ProcessStatus.Processing, ProcessStatus.New);
                            break;
                        }
                        else if (item.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed && item.PROCESS_STATUS == ProcessStatus.Complete)
                        {
                            updateProcess(shippingOrderModel.SHIPPING_ORDER_ID, ProcessStatus.Complete, ProcessStatus.New);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns history rows back into New rows with no shipping link and recreates their stock
        /// serials with the given status. Does nothing for a null or empty list.
        /// </summary>
        public void CancelShippingSerialByModels(List<shipping_serial_detail_history> serialDetailHistoryList, int serialStatus = 50)
        {
            if(serialDetailHistoryList == null || !serialDetailHistoryList.Any())
            {
                return;
            }
            // The order comes from the first row, and every row is treated as belonging to it.
            _orderId = serialDetailHistoryList.First().SHIPPING_ORDER_ID;
            CheckOrderExist();
            // With IsCheckShippingHistory set, the rows must no longer be linked to existing
            // shipping detail history.
            if (_options != null && _options.IsCheckShippingHistory)
            {
                var shippingHistoryIds = serialDetailHistoryList.Select(n => n.SDH_GUID).Distinct().ToList();
                var shippingHistory = _crud.GetByQuery<shipping_detail_history>(n => shippingHistoryIds.Contains(n.SHIPPING_HISTORY_ID)); //GOOD, table has property SHIPPING_HISTORY_ID

                if (shippingHistory.Any())
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000066"), string.Join(",", shippingHistory.Select(n => n.SHIPPING_HISTORY_ID))));
                }
            }
            // The stock owner is the order's SKU owner, not the rows' owner.
            var ownerId = ShippingOrder.SKU_OWNER_ID;
            var invSerialList = new List<inv_serial>();
            foreach (var itemGroup in serialDetailHistoryList.GroupBy(n => n.SKU_ID))
            {
                var serialNos = serialDetailHistoryList.Where(n => n.SKU_ID == itemGroup.Key).Select(n => n.SERIAL_NO).ToList();
                // Stock is checked per SKU. Any serial still found in stock means it is already
                // available, so the call throws.
                _invSerialService.SetSerialsProcessData(serialNos, ownerId, itemGroup.Key);
                if (_invSerialService.InvSerials.Any())
                {
                    //序列号:{0} 已经是可用状态，请检查
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000067"), string.Join(",", _invSerialService.InvSerials.Select(n => n.SERIAL_NO).ToList())));
                }
                foreach (var item in itemGroup)
                {
                    // The row is detached from its shipping history and returns to New.
                    item.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.New;
                    item.SDH_GUID = string.Empty;
                    var inv = _invSerialService.InvSerials.FirstOrDefault(n => n.SERIAL_NO == item.SERIAL_NO && n.SKU_ID == item.SKU_ID && n.OWNER_ID == item.OWNER_ID);
                    if (inv == null)
                    {
                        // A missing stock serial is rebuilt from the history row with the
                        // requested status and source Shipping.
                        var invSerial = new inv_serial();
                        invSerial = WmsAutoMapper.Mapper.Map<shipping_serial_detail_history, inv_serial>(item, invSerial);
                        invSerial.SERIAL_STATUS = serialStatus;
                        invSerial.SERIAL_FROM = InvSerialFrom.Shipping;
                        invSerialList.Add(invSerial);
                    }
                    else
                    {
                        inv.SERIAL_STATUS = serialStatus;
                        inv.SERIAL_FROM = string.IsNullOrWhiteSpace(inv.SERIAL_FROM) ? InvSerialFrom.Shipping : inv.SERIAL_FROM;
                    }
                }
            }
            if (invSerialList.Any())
            {
                _crud.BatchInsert(invSerialList.ToArray());
            }
            // Commits regardless of the auto-commit flag.
            _unitofWork.Commit();
        }

        public void SetOptions(SerialOptions options) { Options = options; }

        /// <summary>
        /// Returns null when no history rows are cached. Otherwise returns their serial quantity.
        /// </summary>
        public decimal? GetSerialRelatedOrderQty()
        {
            if (_shippedSerials == null)
            {
                return null;
            }
            return GetSerialRelatedShipedQty(_shippedSerials);
        }

        /// <summary>
        /// 获取发货序列号的相关数量
        /// </summary>
        /// <param name="shippingSerails"></param>
        /// <returns></returns>
        public decimal GetSerialRelatedShipedQty(List<shipping_serial_detail_history> shippingSerails)
        {
            // Rows are grouped by SERIAL_NO_GROUP before counting.
            return GetSerialRelatedShipedQty(shippingSerails.GroupBy(n => n.SERIAL_NO_GROUP));
        }

        /// <summary>
        /// Keyed groups count once, as their first row's pack quantity. Rows with no group count
        /// individually. A pack of 0 or empty counts as 1. Example: group G1 with packs 5 and 5
        /// gives 5, and ungrouped rows with packs 0 and 3 give 1 + 3, for 9 in total.
        /// </summary>
        public decimal GetSerialRelatedShipedQty(IEnumerable<IGrouping<string, shipping_serial_detail_history>> shippingSerailGroups)
        {
            decimal qty = 0;
            foreach (var serial in shippingSerailGroups)
            {
                qty += string.IsNullOrEmpty(serial.Key) ? serial.Sum(n => n.PACK_QTY.GetValueOrDefault() == 0 ? 1 : n.PACK_QTY.GetValueOrDefault()) : (serial.First().PACK_QTY.GetValueOrDefault() == 0 ? 1 : serial.First().PACK_QTY.GetValueOrDefault());
            }
            return qty;
        }

        /// <summary>
        /// Returns the same instance so it can be chained. Only Commit() without arguments and
        /// BindingContainer check the flag.
        /// </summary>
        public ShippingSerialService DisabledAutoCommit()
        {
            isAutoCommit = false;
            return this;
        }

        protected void Commit(bool forceCommit = false)
        {
            // Non-short-circuit OR: either flag commits.
            if (isAutoCommit | forceCommit)
            {
                _unitofWork.Commit();
            }
        }

        public void BindingContainer(string shippingContainerId, string shippingOrderId, string skuId, decimal qty)
        {
            // Takes up to qty New rows of the order and SKU that have no container yet. The cast
            // truncates, so 2.7 binds 2 rows.
            var serialModels = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SKU_ID == skuId && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New && string.IsNullOrEmpty(n.SSHD_UDF1), false).Take((int)qty).ToList();
            if (serialModels.Count == 0)
            {
                // No unbound rows is accepted only with IsSupportNoSerial.
                if (Options != null && Options.IsSupportNoSerial)
                {
                    return;
                }
                throw new BusinessException(C.R("SHIPPING_ORDER_ID") + "[" + shippingOrderId + "]" + C.R("SKU_ID") + "[" + skuId + "]" + C.R("还未扫描序列号"));
            }

            foreach (var item in serialModels)
            {
                item.SSHD_UDF1 = shippingContainerId;
                _baseService.AutoFillModelData(item);
            }
            if (isAutoCommit) { _unitofWork.Commit(); }
        }

        /// <summary>
        /// Cancels shipped serials by their history rows. It restores their stock serials, then
        /// cancels the shipping history quantity they covered and returns the cancelled history
        /// rows.
        /// </summary>
        public List<shipping_detail_history> CancelSerialShipped(List<shipping_serial_detail_history> serialHistoryDetails)
        {
            if (serialHistoryDetails == null || serialHistoryDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_001213"));
            }

            _analyzeSerials = serialHistoryDetails.Select(s => s.SERIAL_NO).ToList();
            var serial = serialHistoryDetails;
            if (serial.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001214"), string.Join(",", _analyzeSerials)));
            }

            // Every row must be in Shipped status. The message lists all requested serials.
            var cancelDetails = serial.Where(a => a.SHIPPING_SERIAL_STATUS != ShippingOrderSerialStatus.Shipped).Select(s => s.SERIAL_NO).ToList();
            if (cancelDetails.Any())
            {
                throw new BusinessException(string.Format(C.R("Outbound_001215"), string.Join(",", _analyzeSerials)));
            }

            var nowSerialDetials = serial.Select(s => s.SERIAL_NO).ToList();
            var unfound = _analyzeSerials.Where(w => !nowSerialDetials.Contains(w)).ToList();
            if (unfound.Any())
            {
                throw new BusinessException(string.Format(C.R("Outbound_001214"), string.Join(",", unfound)));
            }

            // Cancelled quantity per shipping history row is the sum of its serials' pack
            // quantities. Example: H1 with packs 1 and 1 and H2 with pack 3 gives H1 = 2 and H2 =
            // 3.
            var shippedBatchGuids = serial.GroupBy(g => g.SDH_GUID).ToDictionary(k => k.Key, v => v.Sum(s => s.PACK_QTY).GetValueOrDefault());
            var shippingGuids = shippedBatchGuids.Keys.ToList();
            var shippingHistoryDetails = _crud.GetByQuery<shipping_detail_history>(q => shippingGuids.Contains(q.SHIPPING_HISTORY_ID));

            //轮询取消同一发货明细中的相关序列号信息
            CancelShippingSerialByModels(serial);


            // Each shipping history row is paired with its cancelled quantity.
            var cancelledShippingHistoryDetails = shippedBatchGuids.ToDictionary(k => shippingHistoryDetails.First(f => f.SHIPPING_HISTORY_ID == k.Key), v => v.Value);

            return CancelShippingBySerialQty(cancelledShippingHistoryDetails);
        }

        /// <summary>
        /// Cancels, order line by order line, the shipping of each history row's quantity (the
        /// pack quantity of its cancelled serials) and returns the history rows cancelled. A row
        /// cancelled in part is written back with the rest of its shipped quantity.
        /// </summary>
        private List<shipping_detail_history> CancelShippingBySerialQty(Dictionary<shipping_detail_history, decimal> historyQtys)
        {
            var cancelled = new List<shipping_detail_history>();
            var rests = new List<shipping_detail_history>();
            var processor = new ShippingProcessor(_unity);
            // Histories are cancelled together per order and order line, through one processor per
            // line.
            foreach (var line in historyQtys.GroupBy(g => new { g.Key.SHIPPING_ORDER_ID, g.Key.ORDER_LINE_ID }))
            {
                foreach (var item in line)
                {
                    // Example: shipped 5 with 2 cancelled gives a copy with 3 queued for insert.
                    // The original is cut to 2 and cancelled in full.
                    var restQty = item.Key.SHIPPED_QTY.GetValueOrDefault() - item.Value;
                    if (restQty > 0)
                    {
                        var rest = WmsAutoMapper.Mapper.Map(item.Key, new shipping_detail_history());
                        rest.SHIPPED_QTY = restQty;
                        rests.Add(rest);
                        item.Key.SHIPPED_QTY = item.Value;
                    }
                }
                var histories = line.Select(s => s.Key).ToList();
                // The processor is pointed at this order line before its histories are cancelled.
                processor.SetProcessData(line.Key.SHIPPING_ORDER_ID, line.Key.ORDER_LINE_ID.GetValueOrDefault());
                processor.Cancel(histories);
                cancelled.AddRange(histories);
            }
            // The remaining quantities are inserted only after every line has been cancelled.
            if (rests.Any())
            {
                rests.ForEach(r => _crud.Insert(r));
                _unitofWork.Commit(true);
            }
            return cancelled;
        }

        /// <summary>
        /// Only reviewed picks of the row's order and SKU are returned, ordered by line, so
        /// CancelSerialReviewed reverses the lowest line first.
        /// </summary>
        public virtual IEnumerable<shipping_pick_detail> GetPickDetailBySerialHistory(shipping_serial_detail_history history)
        {
            return _crud.GetByQuery<shipping_pick_detail>(s => s.SHIPPING_ORDER_ID == history.SHIPPING_ORDER_ID
                && s.SKU_ID == history.SKU_ID
                && (s.ORDER_STATUS_SC == OrderStatus.PartReviewed || s.ORDER_STATUS_SC == OrderStatus.Reviewed), true)
                .OrderBy(a => a.ORDER_LINE_ID);
        }

        
        /// <summary>
        /// 扫描出库
        /// </summary>
        /// <param name="serialList"></param>
        public void SerialShipped(List<string> serialList = null)
        {
            //1 设置出货历史信息
            SetSerialHistory(serialList);

            //2 设置拣货详情信息
            SetPickDetail();

            //3 设置数据库数据
            _invSerialService.SetProcessData(_ownerId, _pickDetails.Select(n => n.SKU_ID).Distinct().ToList());

            //4 设定货主SKU自定义信息
            SetSkuSerialProperty();

            // 单据语序序列化出货
            var serialSkuIds = _shippedSerials.Select(n => n.SKU_ID).Distinct();
            // Picks of SKUs with no scanned rows are left out of shipping.
            _pickDetails = _pickDetails.Where(n => serialSkuIds.Contains(n.SKU_ID)).ToList();

            // A quantity mismatch stops the shipment before the transaction starts.
            string checkMsg = CheckScanSkuByShip();
            if (!string.IsNullOrEmpty(checkMsg))
            {
                throw new BusinessException(checkMsg);
            }

            var processor = _unity.Resolve<ShippingProcessor>();

            // Picks are shipped per order and order line.
            var pickGroup = _pickDetails.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID })
               .ToDictionary(n => n.Key, n => n.ToList());
            Dictionary<shipping_pick_detail, decimal> probablePickQty = null;
            using (var db = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var pickitem in pickGroup)
                    {
                        var pickskuid = pickitem.Value.First().SKU_ID;
                        // The processor is reset for each order line before its picks are set.
                        processor.SetProcessData(pickitem.Key.SHIPPING_ORDER_ID, pickitem.Key.ORDER_LINE_ID.GetValueOrDefault(), true, true, null);
                        //序列化管理单品标签管理的单据，需要按照实际出库数量匹配序列号出库
                        if (_skuSerialProperty.Find(n => pickskuid == n.SkuId) != null)
                        {
                            // Serials of this SKU still in New status, grouped so a pack counts
                            // once.
                            var serials = _shippedSerials.Where(n => n.SKU_ID.Equals(pickskuid) && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New)
                                .GroupBy(n => n.SERIAL_NO_GROUP).ToList();
                            // The available count is the number of groups. With optional scanning
                            // the picked total is used instead.
                            int serialCount = serials.Count;
                            if (IsAllowWithoutScan)
                            {
                                serialCount = (int)pickitem.Value.Sum(n => n.PICKED_QTY.GetValueOrDefault());
                            }
                            // Picks take their full quantity while more serials remain than they
                            // need, and the last pick takes the rest. Example: picks of 4 and 3
                            // with 5 serials ship 4 and 1. An exact match goes to the else branch
                            // and stops.
                            probablePickQty = new Dictionary<shipping_pick_detail, decimal>();
                            foreach (var item in pickitem.Value)
                            {
                                if (serialCount > item.PICKED_QTY)
                                {
                                    probablePickQty.Add(item, item.PICKED_QTY.GetValueOrDefault());
                                    serialCount = serialCount - Convert.ToInt32(item.PICKED_QTY.GetValueOrDefault());
                                }
                                else
                                {
                                    probablePickQty.Add(item, serialCount);
                                    serialCount = 0;
                                    break;
                                }
                            }
                            // The processor ships the chosen quantities and exposes the history
                            // rows it created.
                            processor.SetPickDetails(probablePickQty);

                            processor.Exceute(probablePickQty.Keys.ToList());
                            // The serials are matched to those history rows and marked Shipped.
                            // That call commits the unit of work itself.
                            SaveShippingSerialDetail(processor.Histoies, serials); //此方法仅更新Serials    
                        }
                    }

                    // On any failure the unit of work is reset and the transaction rolled back
                    // before rethrowing.
                    _unitofWork.Commit();
                    db.Commit();
                }
                catch (Exception )
                {
                    _unitofWork.Reset();
                    db.Rollback();
                    throw;
                }
            }
        }

        //2 设置拣货详情信息
        private void SetPickDetail()
        {
            // Cancelled and closed picks, and picks with nothing picked, are excluded.
            var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed }; ;
            this._pickDetails = _crud.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID.Equals(_orderId)
            && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.PICKED_QTY > 0, true);
            if (!string.IsNullOrWhiteSpace(_skuId))
            {
                _pickDetails = _pickDetails.Where(n => n.SKU_ID.Equals(_skuId)).ToList();
            }
            // With a SKU property set, only picks whose lot carries that property are kept.
            if (!string.IsNullOrEmpty(_skuProperty))
            {
                List<string> exsitLots = _pickDetails.Select(n => n.LOT).Distinct().ToList();
                var qur = new DefaultLambdaExpression<lot_attribute>(n => n.SKU_PROPERTY == _skuProperty);
                qur.Contains("LOT", exsitLots);
                if (!string.IsNullOrWhiteSpace(_skuId))
                {
                    qur.Append(n => n.SKU_ID == _skuId);
                }
                List<string> validLotIds = _crud.GetQueryableByQuery(qur.GetExpression()).Select(n => n.LOT).ToList();
                // Filters only when some lots did not match. Example: lots L1 and L2 with only L1
                // matching keeps the L1 picks.
                if (validLotIds.Count != exsitLots.Count)
                {
                    _pickDetails = _pickDetails.Where(n => validLotIds.Contains(n.LOT)).ToList();
                }
            }
        }

        /// <summary>
        /// 包含保存取消发货记录不需要调用 SaveCancelSerialShipped(detail) 方法
        /// </summary>
        /// <param name="historyModel"></param>
        public void SaveCancelSerialShipped(shipping_detail_history historyModel)
        {
            if (historyModel == null)
            {
                return;
            }
            // Serials are first looked up by their link to this shipping history row.
            List<shipping_serial_detail_history> serialDetails = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SDH_GUID == historyModel.SHIPPING_HISTORY_ID).ToList();
            if (!serialDetails.Any())
            {
                // Without linked rows, the first SHIPPED_QTY Shipped rows of the order line are
                // used. The quantity is rounded to an integer.
                int serialCount = Convert.ToInt32(historyModel.SHIPPED_QTY);
                serialDetails = _crud.GetQueryableByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == historyModel.SHIPPING_ORDER_ID && q.ORDER_LINE_ID == historyModel.ORDER_LINE_ID && q.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped).Take(serialCount).ToList();
            }
            if (serialDetails.Any())
            {
                List<string> deleteSerialNos = serialDetails.Select(s => s.SERIAL_NO).ToList();
                _invSerialService.SetSerialsProcessData(deleteSerialNos, historyModel.SKU_OWNER_ID, historyModel.SKU_ID);
                // Now holds the serial numbers still found in stock. Those are not inserted again.
                deleteSerialNos = _invSerialService.InvSerials.Select(s => s.SERIAL_NO).ToList();
                List<inv_serial> invSerials = new List<inv_serial>();

                foreach (var item in serialDetails)
                {
                    // Each row goes back to New without a shipping history link.
                    item.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.New;
                    item.SDH_GUID = string.Empty;
                    _crud.Update(item);
                    if (!deleteSerialNos.Contains(item.SERIAL_NO))
                    {
                        //库存中不存在该序列号，库存加回
                        inv_serial tempSerial = new inv_serial();
                        tempSerial = WmsAutoMapper.Mapper.Map(item, tempSerial);
                        tempSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                        tempSerial.SERIAL_FROM = InvSerialFrom.Shipping;
                        invSerials.Add(tempSerial);
                    }
                }
                if (invSerials.Any())
                    _crud.BatchInsert(invSerials.ToArray());
                _unitofWork.Commit(true);
            }

        }

        /// <summary>
        /// 依据发货订单明细取消已发货的序列号
        /// </summary>
        /// <param name="detail"></param>
        public void SaveCancelSerialShipped(shipping_order_detail detail)
        {
            if (detail == null)
            {
                return;
            }
            // Every Shipped serial row of this order line is cancelled and given stock status 50.
            List<shipping_serial_detail_history> serialDetails =
                _crud.GetQueryableByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID
                                                                              && q.ORDER_LINE_ID == detail.LINE_ID
                                                                              && q.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped).ToList();
            if (serialDetails.Any())
            {
                CancelShippingSerialByModels(serialDetails, 50);
            }
        }
    }
}
