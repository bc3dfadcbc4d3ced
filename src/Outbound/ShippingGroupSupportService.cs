/*
 * Builds the pallet grouping result for one outbound order and saves it, together with a backup of
 * the pallet plan. ExceuteMerge runs a fixed chain of checks, preparation steps and processing,
 * then SaveData. Most steps share the private fields below instead of passing values, so their
 * order matters. Several lazily loaded properties (Order, Owner, the group support rule and
 * strategies, the order UDF) fetch a record on first read and keep it until Reset clears the
 * per-order fields. SaveData writes only when every pick detail has been placed, and commits
 * deletes and inserts together.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Definition.Constant;
using SCM.WMS.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ProcessPacking;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingGroupSupportService : IShippingGroupSupportService
    {
        /// <summary>
        /// Work context that the constructor resolves the repository, unit of work and number
        /// generator from; it is also passed on when the pallet plan is filled.
        /// </summary>
        private IWmsWorkContext _unity;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Made by the container (registered for IShippingGroupSupportService): the work context, its repository,
        /// unit of work, number generator and warehouse, and the signed-in user.
        /// </summary>
        public ShippingGroupSupportService(IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _whModel = CommonMethod.GetWh(unity);
            _loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
        }
        private sku_container_rule _skuContainerRule;
        private ShippingPackingEditDTO _shippingPacking;
        private shipping_order _order;
        private Dictionary<string, List<shipping_pick_detail>> _processData;
        /// <summary>
        /// Pick detail rows still waiting to be placed; PickDetailGroupBySkuId collapses them to
        /// one row per SKU and owner, and SaveData treats a non-empty list as unfinished grouping.
        /// </summary>
        private List<shipping_pick_detail> _pickDetails;
        private List<sku_container_rule_detail> _skuContainerRuleDetails;
        private group_support_rule _groupSupportRule;
        private List<group_support_strategy> _groupSupportStrategies;
        private string _orderId;
        private CacheOwnerInfo _ownerInfo;
        /// <summary>
        /// Loads the order by _orderId on first read and caches it; setting _order to null forces a
        /// reload.
        /// </summary>
        private shipping_order Order => _order == null ? _order = _crud.GetByID<shipping_order>(_orderId) : _order;
        private owner _owner;
        private owner Owner => _owner == null ? _owner = _ownerInfo.GetOwner(Order.SKU_OWNER_ID) : _owner;
        /// <summary>
        /// Reads the cached _owner field, not the Owner property, so Owner must have been read
        /// before this is first used.
        /// </summary>
        private group_support_rule GroupSupportRule => _groupSupportRule == null ? _groupSupportRule = _crud.GetByID<group_support_rule>(_owner.GROUP_SUPPORT_RULE_ID) : _groupSupportRule;
        private List<group_support_strategy> GroupSupportStrateies => _groupSupportStrategies == null ? _groupSupportStrategies = _crud.GetByQuery<group_support_strategy>(n => n.GROUP_SUPPORT_RULE_ID == GroupSupportRule.GROUP_SUPPORT_RULE_ID) : _groupSupportStrategies;
        public ShippingPackingEditDTO GetShippingPackings()
        {
            return _shippingPacking;
        }
        /// <summary>
        /// Clears the cached per-order values so the lazy properties and later steps start from
        /// fresh data for the next order.
        /// </summary>
        private void Reset()
        {
            _shippingPacking = null;
            _skuContainerRule = null;
            _order = null;
            _processData = null;
            _pickDetails = null;
            _skuContainerRuleDetails = null;
            _containers = null;
            _groupSupportRule = null;
            _groupSupportStrategies = null;
            _orderEditDto = null;
            _shippingUdf = null;
            _skuId = string.Empty;
            _shippingTransport = null;
            _transportModeId = null;
            _transportContainers = null;
        }
        /// <summary>
        /// The steps run strictly in this order because each one fills fields that later ones read,
        /// for example _pickDetails before grouping and _orderEditDto before SavePacking.
        /// </summary>
        public void ExceuteMerge()
        {
            try
            {
                CheckExist();
                CheckStatus();
                CheckTransportMode();
                CheckOwner();
                CheckRule();
                CheckStratery();
                CheckPickDetail();
                PickDetailGroupBySkuId();
                BuildEditOrder();
                FullCaseQtyAndVolume();
                SetTransportContainer();
                SetSkuContainerRuleDetail();
                SetContainer();
                process();
                SaveData();
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a BusinessException that carries only the message;
                // the original exception type and stack are not kept.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(ex.Message);
            }
        }

        private Dictionary<string, sku_container_rule_detail> _skuContainerDetail;

        private List<container> _containers;
        private List<container> _transportContainers;
        private ISkuPackService _skuPackService;
        private NextNumGenService _nextNumberGenService;
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private ShippingOrderEditDTO _orderEditDto;
        IShippingPackingService _iShippingPackingService;
        private shipping_packing _shippingPackingModel;
        private shipping_pallet_plan _shippingPalletPlan;
        private shipping_udf _shippingUdf;
        private DTO_LOGIN_USER_INFO _loginUser;
        #region 托数计算

        private shipping_udf OrderUdf => _shippingUdf == null ? _shippingUdf = _crud.GetByID<shipping_udf>(_orderId) : _shippingUdf;

        private string _skuId;
        private string _transportModeId;
        private shipping_transport _shippingTransport;
        private List<string> _transportModeIdList;
        private List<string> _transportContainerIds;
        private bool _isSurplusSkuSameContainer;

        /// <summary>
        /// Commits only when process() has left no pick detail unplaced; otherwise nothing is
        /// committed and the error lists the SKUs that are left.
        /// </summary>
        private void SaveData()
        {
            //处理完成状态
            if (!_pickDetails.Any())
            {
                // An existing packing for the order is removed together with its detail and
                // detail-list rows, so rerunning the merge replaces earlier results instead of
                // adding to them.
                _shippingPackingModel = _crud.Get<shipping_packing>(n => n.SHIPPING_ORDER_ID == _orderId);
                if (_shippingPackingModel != null)
                {
                    _crud.BatchDelete<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == _shippingPackingModel.SHIPPING_PACKING_ID);
                    _crud.BatchDelete<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == _shippingPackingModel.SHIPPING_PACKING_ID);
                    _crud.Delete(_shippingPackingModel);
                }
                SavePacking();
                BuildShippingPlan();
                ProcessShippingPlan();
                // A single commit covers the deletes, the packing inserts and the plan backup, so
                // they are saved together.
                _unitofWork.Commit(true);
            }
            else
            {
                // Distinct keeps each SKU once in the message, even if it still has several rows.
                var noPackSKuIds = _pickDetails.Select(n => n.SKU_ID).Distinct().ToList();
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(("出库订单" + _orderId + ",组托失败,货品" + string.Join(",", noPackSKuIds) + "未组托完成").R());
            }
        }

        /// <summary>
        /// 构建出库计划备份
        /// </summary>
        private void BuildShippingPlan()
        {
            _shippingPalletPlan = new shipping_pallet_plan();
            _shippingPalletPlan.GUID = CommonMethod.GenerateGUID();
            _shippingPalletPlan.SHIPPING_PLAN_ID = Order.SHIPPING_ORDER_ID;
            _shippingPalletPlan.SHIPPING_PLAN_EXTERNAL_ID = Order.EXTERNAL_ORDER_ID;
            _shippingPalletPlan.OWNER_ID = Order.SKU_OWNER_ID;
            _shippingPalletPlan.ORDER_TYPE_SC = Order.ORDER_TYPE_SC;
            _shippingPalletPlan.ORDER_FROM_SC = Order.SHIPPING_ORDER_SOURCE_SC;
            _shippingPalletPlan.ORDER_STATUS_SC = Order.ORDER_STATUS_SC;
            _shippingPalletPlan.TOTAL_GROSS_WGT = Order.TOTAL_GROSS_WGT;
            _shippingPalletPlan.TOTAL_VOLUME = Order.TOTAL_VOLUME;
            _shippingPalletPlan.TOTAL_ORDER_QTY = Order.TOTAL_ORDER_QTY;
            _shippingPalletPlan.SHIPPING_PALLET_PLAN_REMARK = OrderUdf.SO_REMARK;
            var specialCount = 0;
            var looseCount = 0;
            var mixCount = 0;
            decimal datgrswgt = default(decimal);
            List<string> mixContainerType = new List<string>() { "Big", "Small" };
            if (_shippingPacking != null)
            {
                // Counts packing detail rows by container type, not distinct containers: for
                // Special, Big, Small and Loose rows this gives special 1, mixed 2 (Big and Small
                // both count as mixed), loose 1, total 4.
                specialCount = _shippingPacking.packingdetail.Where(n => n.CONTAINER_TYPE == "Special").Select(n => n.CONTAINER_ID).Count();
                looseCount = _shippingPacking.packingdetail.Where(n => n.CONTAINER_TYPE == "Loose").Select(n => n.CONTAINER_ID).Count();
                mixCount = _shippingPacking.packingdetail.Where(n => mixContainerType.Contains(n.CONTAINER_TYPE)).Select(n => n.CONTAINER_ID).Count();
                // The packed gross weight overwrites the order's TOTAL_GROSS_WGT that was copied
                // above.
                datgrswgt = _shippingPacking.packingdetail.Sum(n => n.GROSS_WGT) ?? 0;
            }
            else
            {
                // Without an in-memory packing, the counts come from the packing detail rows
                // stored for the order.
                var datkpack = _crud.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == _orderId);
                specialCount = datkpack.Where(n => n.CONTAINER_TYPE == "Special").Select(n => n.CONTAINER_ID).Count();
                looseCount = datkpack.Where(n => n.CONTAINER_TYPE == "Loose").Select(n => n.CONTAINER_ID).Count();
                mixCount = datkpack.Where(n => mixContainerType.Contains(n.CONTAINER_TYPE)).Select(n => n.CONTAINER_ID).Count();
                datgrswgt = datkpack.Sum(n => n.GROSS_WGT) ?? 0;
            }
            var total = specialCount + looseCount + mixCount;
            _shippingPalletPlan.SPECIAL_PALLET_QTY = specialCount;
            _shippingPalletPlan.MIXED_PALLET_QTY = mixCount;
            _shippingPalletPlan.PACKAGE_CASE_QTY = looseCount;
            _shippingPalletPlan.ACTUAL_GROUP_PALLET_QTY = total;
            _shippingPalletPlan.TOTAL_GROSS_WGT = datgrswgt;
            CalculateOrginalQty();
        }
        /// <summary>
        /// 获取原始托数和原始零货箱数,原始零货托数
        /// </summary>
        private void CalculateOrginalQty()
        {
            // When called after a successful merge the list is empty, so the original figures are
            // computed from the order's pick details reloaded untracked from the database.
            if (_pickDetails == null || !_pickDetails.Any())
            {
                _pickDetails =
                _unitofWork.DataContext.shipping_pick_detail.AsNoTracking().Where(n => n.SHIPPING_ORDER_ID == _orderId).ToList();
            }

            decimal _zero_pallet_qty = 0;
            decimal _zero_case_qty = 0;
            decimal _whole_pallet_qty = 0;

            foreach (var item in _pickDetails.GroupBy(n => n.SKU_ID))
            {
                var skuid = item.Key;
                // SKUs that have no entry in _skuContainerDetail are left out of all three
                // original counts; that dictionary must be non-null here.
                if (!_skuContainerDetail.ContainsKey(skuid))
                {
                    continue;
                }
                var _skurule = _skuContainerDetail[skuid];
                var pack_qty = item.First().PACK_QTY;
                var pick_qty = item.Sum(n => n.PICKED_QTY);
                // Cases are rounded up: 250 picked with PACK_QTY 10 gives 25, and 251 gives 26. A
                // null PACK_QTY yields 0 cases, while a PACK_QTY of 0 raises a division error.
                var case_qty = Math.Ceiling((pick_qty / pack_qty) ?? 0);
                // Pallets are cases divided by cases per layer and then by layers per pallet: 25
                // cases with BOTTOMING_QTY 4 and HEAPPLATE_QTY 3 is 25/12 ≈ 2.083, so 2 whole
                // pallets.
                var i_pallet_qty = Math.Truncate(((case_qty / _skurule.BOTTOMING_QTY) / _skurule.HEAPPLATE_QTY) ?? 0);
                _whole_pallet_qty += i_pallet_qty;
                var thatskuzeroqty = (((case_qty / _skurule.BOTTOMING_QTY) / _skurule.HEAPPLATE_QTY) ?? 0) - i_pallet_qty;
                // The leftover pallet fraction decides the class: 0.083 against a
                // MIN_GROUP_SUPPORT_QTY of 0.5 counts one zero-case SKU, while 0.6 would count one
                // zero pallet. Each SKU adds at most one to either count, even when its fraction
                // is 0.
                if (thatskuzeroqty >= _skurule.MIN_GROUP_SUPPORT_QTY)
                {
                    _zero_pallet_qty += 1;
                }
                else
                {
                    _zero_case_qty += 1;
                }
            }
            _shippingPalletPlan.ORIGINAL_WHOLE_PALLET_QTY = _whole_pallet_qty;
            _shippingPalletPlan.ORIGINAL_ZERO_PALLET_QTY = _zero_pallet_qty;
            _shippingPalletPlan.ORIGINAL_ZERO_CASE_QTY = _zero_case_qty;
        }
        /// <summary>
        /// 处理出库计划备份
        /// </summary>
        private void ProcessShippingPlan()
        {
            // Only one plan backup per order is kept; an earlier one is deleted before the new one
            // is inserted.
            var modle = _crud.Get<shipping_pallet_plan>(n => n.SHIPPING_PLAN_ID == _orderId);
            if (modle != null)
                _crud.Delete(modle);
            _shippingPalletPlan.AutoFillModelData(_unity, true, true, null);
            _crud.Insert(_shippingPalletPlan);
        }

        private void PickDetailGroupBySkuId()
        {
            // Rows are merged per SKU and owner into a new detail copied from the group's first
            // row, with PICKED_QTY summed and nulls counted as 0: picks of 5 and null for one SKU
            // become one row of 5.
            _pickDetails = _pickDetails.GroupBy(n => new { n.SKU_ID, n.SKU_OWNER_ID }).Select(h =>
            {
                var pick = h.Sum(r => r.PICKED_QTY ?? 0);
                var firstpickDetail = new shipping_pick_detail();
                firstpickDetail.Extend(h.First());
                firstpickDetail.PICKED_QTY = h.Sum(r => r.PICKED_QTY ?? 0);
                return firstpickDetail;
            }).ToList();
        }

        /// <summary>
        /// OWNER_UDF3 is read as a unit divisor that is applied to each dimension, so the volume is
        /// divided by its cube: 100×200×300 with "10" gives 6,000,000/1000 = 6000.
        /// </summary>
        private decimal GetVolumeByOwner(decimal? width, decimal? length, decimal? height)
        {
            var convert = default(decimal); decimal.TryParse(Owner.OWNER_UDF3, out convert);
            // Text that does not parse, and a parsed 0, both fall back to 1, so the volume stays
            // unscaled and there is no division by zero.
            convert = convert == 0 ? 1 : convert;
            // If any dimension is null, the product is null and the volume becomes 0.
            return ((width * length * height) ?? 0) / (convert * convert * convert);
        }

        #region 组托

        /// <summary>
        /// 保存托盘打包信息
        /// </summary>
        private void SavePacking()
        {
            // Reads the _order and _orderEditDto fields directly, so both must already be set by
            // the earlier steps.
            _shippingPacking.SHIPPING_PACKING_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PACKING", _whModel);
            _shippingPacking.SHIPPING_ORDER_ID = _order.SHIPPING_ORDER_ID;
            _shippingPacking.EXTERNAL_ORDER_ID = _order.EXTERNAL_ORDER_ID;
            _shippingPacking.WAYBILL_NO = _order.WAYBILL_NO;
            _shippingPacking.OWNER_ID = _order.OWNER_ID;
            _shippingPacking.OWNER_NAME = "";
            _shippingPacking.CUSTOMER_ID = _orderEditDto.CUSTOMER_ID;
            _shippingPacking.CUSTOMER_NAME = _orderEditDto.CUSTOMER_NAME;
            _shippingPacking.CARRIER_ID = _orderEditDto.CARRIER_ID;
            _shippingPacking.CARRIER_NAME = _orderEditDto.CARRIER_NAME;
            // The carton count is the number of packing details, meaning one carton per detail.
            _shippingPacking.TOTAL_CARTON_COUNT = _shippingPacking.packingdetail.Count;
            _shippingPacking.PACKING_STATUS_SC = "15";
            var i = 1;
            foreach (var item in _shippingPacking.packingdetail)
            {
                ProcessSameSizeDetail(item);
                item.SHIPPING_ORDER_ID = _order.SHIPPING_ORDER_ID;
                item.EXTERNAL_ORDER_ID = _order.EXTERNAL_ORDER_ID;
                item.SHIPPING_PACKING_ID = _shippingPacking.SHIPPING_PACKING_ID;
                item.CARTON_STATUS = CartonStatus.Complete;
                item.CARTON_QTY = item.packingdetaillist.Sum(n => n.PACKING_QTY);
                // SPD_UDF1 numbers cartons 1, 2, 3… in list order, while CARTON_NO takes a fresh
                // generated number for each detail.
                item.SPD_UDF1 = i.ToString();
                item.IS_ACTIVE = "Y";
                item.CARTON_NO = _nextNumberGenService.GenNextNumStr("SHIPPING_PACKING_DETAIL", _whModel);
                //计算毛重
                GetPackingDetailGrsWeight(item.packingdetaillist, item);
                var pdlists = new List<SCM.WMS7.Model.Models.shipping_packing_detail_list>();
                item.packingdetaillist.ForEach(n =>
                {
                    // Each line takes the carton's packing id and carton number before mapping, so
                    // the inserted list rows point to their carton.
                    n.SHIPPING_PACKING_ID = item.SHIPPING_PACKING_ID;
                    n.CARTON_NO = item.CARTON_NO;
                });
                WmsAutoMapper.Mapper.Map(item.packingdetaillist, pdlists);
                // Detail-list rows are inserted carton by carton inside the loop; the detail rows
                // and the header are inserted together afterwards.
                _crud.BatchInsert(pdlists.ToArray());
                i++;
            }
            //主从表批量保存
            var plists = new List<SCM.WMS7.Model.Models.shipping_packing_detail>();
            WmsAutoMapper.Mapper.Map(_shippingPacking.packingdetail, plists);
            _crud.BatchInsert(plists.ToArray());
            _crud.Insert(WmsAutoMapper.Mapper.Map(_shippingPacking, new SCM.WMS7.Model.Models.shipping_packing()));
        }
        #endregion
        #endregion

    }
}
