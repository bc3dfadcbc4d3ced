/*
 * Manages manufacture plans through a status sequence: Create stores a plan at status 10, Edit and
 * Delete work only at 10, Confirm and ConfirmAllocation build a VAS order and move the plan to 20,
 * Process moves it to 30, Completed sets 40, and Close marks it closed. Every public operation
 * except Create first calls Init to load the plan into the shared _plan field and clear the cached
 * requirement; the private checks then read that state and throw BusinessException on failure.
 * Each mutating operation then fills audit fields, writes through _repo and commits once.
 * AutoAllication walks the lines of the plan's VAS order and, in ExecuteVasAllocate, moves
 * allocated quantity from matching outbound pick details onto new VAS pick rows.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.Contract.ConvertValue.Configration;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Proxy.ThirdParty;
using manufacture_plan = SCM.WMS7.Model.Models.manufacture_plan;
using SyncResult = SCM.WMS7.DTO.Other.SyncResult;
using v_shipping_detail_list = SCM.WMS7.Model.Models.v_shipping_detail_list;
using v_shipping_pick_list = SCM.WMS7.Model.Models.v_shipping_pick_list;
using shipping_order = SCM.WMS7.Model.Models.shipping_order;
using shipping_order_detail = SCM.WMS7.Model.Models.shipping_order_detail;
using lot_template_detail = SCM.WMS7.Model.Models.lot_template_detail;
using shipping_pick_detail = SCM.WMS7.Model.Models.shipping_pick_detail;
using vinventory = SCM.WMS7.Model.Models.vinventory;
using location = SCM.WMS7.Model.Models.location;
using sku_rule = SCM.WMS7.Model.Models.sku_rule;
using owner = SCM.WMS7.Model.Models.owner;
using vas_pick_detail = SCM.WMS7.Model.Models.vas_pick_detail;
using vas_order = SCM.WMS7.Model.Models.vas_order;
using vas_order_detail = SCM.WMS7.Model.Models.vas_order_detail;
using sku = SCM.WMS7.Model.Models.sku;

namespace SCM.WMS7.Service.VAS
{
    /// <summary>
    /// 加工计划明细
    /// </summary>
    public partial class ManufacturePlanService : BaseService, IManufacturePlanService
    {
        /// <summary>
        /// Work context from which every repository and service is resolved; it is also passed to
        /// the order builder and to ExecuteVasAllocate.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// Generic repository for plans, requirements and VAS lines; its inserts, updates and
        /// deletes are written out by _unitOfWork.Commit.
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Each public mutating method calls Commit on this unit of work exactly once, as its last
        /// step.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>
        /// The plan the current call works on. Init loads it from the store, while Create maps it
        /// from the DTO. CheckExist, CheckStatus, CheckType and Requirement all read it, so it must
        /// be set before they run.
        /// </summary>
        private manufacture_plan _plan;

        /// <summary>
        /// Cached requirement, filled either by CheckRequirementExist or lazily by Requirement, and
        /// cleared by Reset.
        /// </summary>
        private manufacture_required _requirement;

        /// <summary>
        /// Used to fill audit fields on every entity before it is inserted or updated.
        /// </summary>
        private BaseService _baseService;

        private CacheOwnerInfo _ownerInfo;

        /// <summary>
        /// Backs Search.
        /// </summary>
        private IBaseDataServiceEx _baseDataEx;

        /// <summary>
        /// 登录用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser { get; set; } = UserContext.GetLoginUser();

        /// <summary>
        /// Completed copies this value into the plan only when it is not null, so callers set
        /// MANUFACTURE_END_DATE before calling Completed.
        /// </summary>
        private DateTime? _manufactureEndDate;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ManufacturePlanService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Must run here, because every other member depends on the repository, unit of work
            // and services that it resolves.
            InitUnity();
        }

        /// <summary>
        /// 仓库
        /// </summary>
        public WHConfigQueryDTO Wh => CommonMethod.GetWh(_unity);
        /// <summary>
        /// 工单完成时间
        /// </summary>
        public DateTime? MANUFACTURE_END_DATE
        {
            get { return _manufactureEndDate; }
            set { _manufactureEndDate = value; }
        }
        /// <summary>
        /// Create sets this to true. CheckProdutionLineUnique then excludes no stored plan, because
        /// a new plan has no id yet.
        /// </summary>
        private bool IsNew { get; set; }

        /// <summary>
        /// 需求
        /// </summary>
        public manufacture_required Requirement
        {
            get
            {
                if (_requirement == null)
                {
                    // Loads the requirement by the plan's MANUFACTURE_REQUIRED_ID the first time
                    // it is read and caches it until Reset; _plan must already be set.
                    _requirement = _repo.GetByID<manufacture_required>(_plan.MANUFACTURE_REQUIRED_ID);
                }
                return _requirement;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string manufacturePlanId)
        {
            // Get can return null; callers follow Init with CheckExist.
            _plan = Get(manufacturePlanId);
            // Drops the cached requirement so that Requirement reloads it for the plan just
            // loaded.
            Reset();
        }

        private void Reset()
        {
            _requirement = null;
        }

        /// <summary>
        /// 查询
        /// </summary>
        public List<manufacture_plan> Search(SearchParameters searchParameters)
        {
            return _baseDataEx.Search<manufacture_plan>(searchParameters);
        }

        /// <summary>
        /// 获取
        /// </summary>
        public manufacture_plan Get(string manufacturePlanId)
        {
            return _repo.GetByID<manufacture_plan>(manufacturePlanId);
        }

        /// <summary>
        /// 创建
        /// </summary>
        public string Create(ManufacturePlanDTO model)
        {
            // Must be set before CheckProdutionLineUnique runs, so that check does not read an id
            // from a plan that has none.
            IsNew = true;
            // Runs before the .Value reads of PLAN_DAY_QTY below, since it throws when
            // PLAN_DAY_QTY has no value.
            CheckRequired(model);
            _plan = WmsAutoMapper.Mapper.Map<ManufacturePlanDTO, manufacture_plan>(model);
            // Caches _requirement, which CheckProcessing then reads through Requirement.
            CheckRequirementExist(model.MANUFACTURE_REQUIRED_ID);
            CheckPlanDayQty(model.PLAN_DAY_QTY.Value);
            CheckProdutionLineUnique(model.MANUFACTURE_REQUIRED_ID, model.PRODUCTION_LINE_ID, model.MANUFACTURE_PLAN_BEGIN_DATE);
            CheckProcessing(model);
            // The builder chooses an order implementation for this plan. A null result is rejected
            // by the next line with the requirement id in the message.
            IManufacturePlanOrder manufactureCreateOrder = ManufacturePlanOrderBuild.CreateManufacturePlanOrder(_unity, _plan);
            CheckManufactureCreateOrder(manufactureCreateOrder);
            manufactureCreateOrder.CheckProcessing();
            // The number is drawn only after every check has passed.
            _plan.MANUFACTURE_PLAN_ID = GenerateId();
            // Status 10 is the only status at which Edit, Confirm, ConfirmAllocation and Delete
            // accept the plan.
            SetDefaultFields(_plan);
            _baseService.AutoFillModelData(_plan);
            _repo.Insert(_plan);
            _unitOfWork.Commit();
            return _plan.MANUFACTURE_PLAN_ID;
        }

        /// <summary>
        /// 修改
        /// </summary>
        public void Edit(ManufacturePlanDTO model)
        {
            // Loads the stored plan. The DTO is copied onto it by Extend only after all checks
            // pass, so a failed check leaves the loaded entity unchanged.
            Init(model.MANUFACTURE_PLAN_ID);
            CheckExist();
            CheckStatus(10);
            CheckRequired(model);
            CheckRequirementExist(model.MANUFACTURE_REQUIRED_ID);
            CheckPlanDayQty(model.PLAN_DAY_QTY.Value);
            CheckProdutionLineUnique(model.MANUFACTURE_REQUIRED_ID, model.PRODUCTION_LINE_ID, model.MANUFACTURE_PLAN_BEGIN_DATE);
            CheckProcessing(model);
            _plan.Extend(model, string.Empty);
            IManufacturePlanOrder manufactureCreateOrder = ManufacturePlanOrderBuild.CreateManufacturePlanOrder(_unity, _plan);
            CheckManufactureCreateOrder(manufactureCreateOrder);
            manufactureCreateOrder.CheckProcessing();
            // Each update path gives the plan a fresh ROW_VERSION.
            SetTS();
            _baseService.AutoFillModelData(_plan);
            _repo.Update(_plan);
            _unitOfWork.Commit();
        }

        /// <summary>
        /// 确认
        /// </summary>
        public void Confirm(string manufacturePlanId)
        {
            Init(manufacturePlanId);
            CheckExist();
            CheckStatus(10);
            IManufacturePlanOrder manufactureCreateOrder = ManufacturePlanOrderBuild.CreateManufacturePlanOrder(_unity, _plan);
            CheckManufactureCreateOrder(manufactureCreateOrder);
            // The returned id links the plan to its VAS order; AutoAllication later finds the VAS
            // order lines by matching it against VAS_ORDER_ID.
            _plan.MANUFACTURE_ORDER_ID = manufactureCreateOrder.CreateOrder();
            // Status 20 is the status that Process requires.
            _plan.MANUFACTURE_PLAN_STATUS_SC = 20;
            SetTS();
            _baseService.AutoFillModelData(_plan);
            _repo.Update(_plan);
            _unitOfWork.Commit();
        }

        /// <summary>
        /// 确认分配
        /// </summary>
        public void ConfirmAllocation(string manufacturePlanId)
        {
            Init(manufacturePlanId);
            CheckExist();
            CheckStatus(10);
            // This is the only step that differs from Confirm: the requirement's type must pass
            // CheckType against "Outbound".
            CheckType("Outbound");
            IManufacturePlanOrder manufactureCreateOrder = ManufacturePlanOrderBuild.CreateManufacturePlanOrder(_unity, _plan);
            CheckManufactureCreateOrder(manufactureCreateOrder);
            _plan.MANUFACTURE_ORDER_ID = manufactureCreateOrder.CreateOrder();
            _plan.MANUFACTURE_PLAN_STATUS_SC = 20;
            SetTS();
            _baseService.AutoFillModelData(_plan);
            _repo.Update(_plan);
            _unitOfWork.Commit();
        }

        /// <summary>
        /// Auto allocation of a confirmed plan: every line of its VAS order takes the allocation of its outbound picks
        /// (ExecuteVasAllocate), committed once.
        /// </summary>
        public void AutoAllication(string manufacturePlanId)
        {
            // There is no status check here, only that the plan exists.
            Init(manufacturePlanId);
            CheckExist();
            var userId = UserContext.GetLoginUser().UserID;
            var wh = _unity.GetWh();
            // Fetches the lines of the VAS order that Confirm or ConfirmAllocation created for
            // this plan.
            foreach (var item in _repo.GetByQuery<vas_order_detail>(n => n.VAS_ORDER_ID == _plan.MANUFACTURE_ORDER_ID))
            {
                ExecuteVasAllocate(_unity, _unitOfWork, item, userId, wh);
            }
            // Commit is reached only after every line has been allocated without an exception.
            _unitOfWork.Commit();
        }

        /// <summary>
        /// The VAS pick row of the quantity a VAS line takes from an outbound pick: the line's fields, the pick's stock
        /// fields, that quantity allocated, New (as the allocation of VAS lines builds them, VasOrderService).
        /// </summary>
        private void VasPickDetialsInsert(IWmsWorkContext unity, vas_order_detail model, shipping_pick_detail pick, CrudRepository<vas_pick_detail> vasPickDetailRepo, decimal? pickedQty)
        {
            // The row starts from the VAS line's fields. Extend with the pick is applied next, so
            // values taken from the pick are laid over those of the line.
            vas_pick_detail vasPickDetail = CommonMethod.MapData<vas_order_detail, vas_pick_detail>(model, new vas_pick_detail());
            SCM.WMS7.DTO.AutoMapper.Extend(vasPickDetail, pick);
            vasPickDetail.VAS_STATUS_SC = SCM.WMS7.DTO.Enum.VasStatus.New;
            vasPickDetail.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
            // The row records only the quantity taken from this pick, and nothing has been picked
            // yet.
            vasPickDetail.ALLOCATED_QTY = pickedQty;
            vasPickDetail.PICKED_QTY = 0;
            _baseService.AutoFillModelData(vasPickDetail);
            vasPickDetailRepo.Insert(vasPickDetail);
        }

        /// <summary>
        /// The status of a VAS line from its quantities (VasOrderService.GetVasOrderDetailStatus).
        /// </summary>
        private int GetVasOrderDetailStatus(string vasOrderId, string lineId, IWmsWorkContext unity, vas_order_detail detail)
        {
            // Delegates to a VasOrderService resolved from the same work context.
            return unity.Resolve<VasOrderService>().GetVasOrderDetailStatus(vasOrderId, lineId, unity, detail);
        }

        #region 出库拣货

        /// <summary>
        /// 增值工单
        /// </summary>
        private vas_order _vasOrder { get; set; }

        /// <summary>
        /// 出库拣货明细
        /// </summary>
        private List<vas_order_detail> Details { get; set; }

        /// <summary>
        /// 间接上架
        /// </summary>
        private List<vas_putaway_detail> PutawayDetails { get; set; }

        /// <summary>
        /// 处理加工分配
        /// </summary>
        /// <param name="item">增值工单</param>
        public void ExecuteVasAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitOfWork, vas_order_detail item, string userID, WHConfigQueryDTO wh)
        {
            // All repositories here are resolved from the unity argument, while the plan lookup
            // below uses the service's own _repo.
            var _vasOrder = unity.Resolve<CrudRepository<vas_order>>();                                                 //加工工单主表
            var _vasOrderDetail = unity.Resolve<CrudRepository<vas_order_detail>>();                                    //加工工单明细表
            var _shippingOrderDetailList = unity.Resolve<CrudRepository<v_shipping_detail_list>>();                     //增加视图查询关联件数字段
            var _shippingOrderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();                          //出库单明细
            var _shippingOrderPickList = unity.Resolve<CrudRepository<v_shipping_pick_list>>();                         //增加视图查询关联件数字段
            var _shippingOrderPickDetail = unity.Resolve<CrudRepository<shipping_pick_detail>>();                       //出库拣货明细
            var _sku = unity.Resolve<CrudRepository<sku>>();                                                            //SKU
            var _vasPickDetail = unity.Resolve<CrudRepository<vas_pick_detail>>();                                      //加工拣货明细
            var _skuRule = unity.Resolve<CrudRepository<sku_rule>>();                                                   //通用规则
            var _ownerCopy = unity.Resolve<CrudRepository<owner>>();                                                    //CopyFrom

            var _lotTempDetails = unity.Resolve<CrudRepository<lot_template_detail>>();

            // Reloads the line by its composite key of order id and line id.
            var model = _vasOrderDetail.GetByID(item.VAS_ORDER_ID, item.LINE_ID);         //加工工单明细 Model
            var orderModel = _vasOrder.GetByID(model.VAS_ORDER_ID);                     //加工工单  主表Model
            if (orderModel == null)
            {
                throw new BusinessException(C.R("VAS_000330"));
            }
            if (orderModel.VAS_STATUS_SC.Equals(VasStatus.Closed))//加工工单已关闭
            {
                throw new BusinessException(C.R("VAS_000331"));
            }
            if (!model.VAS_STATUS_SC.Equals(VasStatus.New))//加工工单未生成
            {
                throw new BusinessException(C.R("VAS_000332"));
            }
            // Rejects a line with nothing left to allocate. For example, VAS_QTY 10 with 4
            // allocated, 3 picked and 3 vased leaves 0, so the call throws.
            if ((model.VAS_QTY.GetDecValue() - model.VAS_ALLOCATED_QTY.GetDecValue() - model.VAS_PICKED_QTY.GetDecValue() - model.VASED_QTY.GetDecValue()) <= 0)
            {
                throw new BusinessException(C.R("VAS_000333"));
            }

            // The plan owning this VAS order. When no plan is found, GetClassTypeByShippingPick
            // returns an empty list, the matched set below is empty, its sum is 0, and VAS_000370
            // is thrown.
            var order = _repo.GetByQuery<manufacture_plan>(op => op.MANUFACTURE_ORDER_ID == orderModel.VAS_ORDER_ID).FirstOrDefault();
            var shippingOrderModel = _shippingOrderDetailList.GetByQuery(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && p.LINE_ID == item.ORDER_LINE_ID).FirstOrDefault();//出库单
            var shippingOrderDetailModel = _shippingOrderDetail.GetByQuery(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && p.LINE_ID == item.ORDER_LINE_ID).FirstOrDefault();//出库单明细
            // Both the pick view and the pick detail table are limited to New rows for the same
            // outbound order and line.
            var shippingOrderPickModel = _shippingOrderPickList.GetByQuery(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == item.ORDER_LINE_ID && p.ORDER_STATUS_SC == OrderStatus.New).ToList();//出库单拣货
            var shippingOrderPickDetailModel = _shippingOrderPickDetail.GetByQuery(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == item.ORDER_LINE_ID && p.ORDER_STATUS_SC == OrderStatus.New).ToList();//出库单拣货明细

            // The outbound line must be Allocated, PartAllocated or PartPicked before its
            // allocation can move to VAS.
            if (shippingOrderDetailModel.ORDER_STATUS_SC != OrderStatus.Allocated && shippingOrderDetailModel.ORDER_STATUS_SC != OrderStatus.PartAllocated && shippingOrderDetailModel.ORDER_STATUS_SC != OrderStatus.PartPicked)
            {
                throw new BusinessException(C.R("VAS_000369"));
            }

            //直接获取相符类型的
            var str = GetClassTypeByShippingPick(item, _sku, _lotTempDetails, order, shippingOrderModel, shippingOrderDetailModel, shippingOrderPickModel);

            // Keeps only the pick details whose PICK_ID is in that list.
            var flag = shippingOrderPickDetailModel.Where(p => str.Contains(p.PICK_ID)).ToList();
            if (flag == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000371"), item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID));
            }
            if (flag.Sum(p => p.ALLOCATED_QTY) <= 0)
            {
                throw new BusinessException(C.R("VAS_000370"));
            }
            // The loop starts from the full VAS_QTY, and pick quantities are taken from it in the
            // order the picks are listed.
            decimal? vasQty = model.VAS_QTY;

            // For example, with VAS_QTY 10 and picks allocated 6 and 7, the first pick gives 6
            // (leaving it at 0 and vasQty at 4). The second gives 4 (leaving it at 3 and vasQty at
            // 0), and the next pass breaks. VAS pick rows of 6 and 4 are inserted, and the
            // outbound line's ALLOCATED_QTY drops by 10.
            foreach (var p in flag)                                                                          //已匹配的添加到明细
            {
                if (vasQty <= 0)
                {
                    break;
                }
                decimal? pickedQty = 0;
                if (vasQty >= p.ALLOCATED_QTY)
                {
                    vasQty -= p.ALLOCATED_QTY;//可用数量
                    pickedQty = p.ALLOCATED_QTY;
                    p.ALLOCATED_QTY = 0;
                }
                else
                {
                    p.ALLOCATED_QTY -= vasQty;
                    pickedQty = vasQty;
                    vasQty = 0;
                }
                // A pick row left with nothing allocated and nothing picked is deleted. The same
                // object is still passed to VasPickDetialsInsert below as the source of its
                // fields.
                if (p.ALLOCATED_QTY == 0 && p.PICKED_QTY == 0)
                {
                    _shippingOrderPickDetail.Delete(p);
                }

                VasPickDetialsInsert(unity, model, p, _vasPickDetail, pickedQty);
                shippingOrderDetailModel.ALLOCATED_QTY -= pickedQty;//减少单据上的已分配数量
            }

            // This is the quantity actually taken. If the picks supplied only 8 of 10, vasQty ends
            // at 2 and VAS_ALLOCATED_QTY becomes 8.
            model.VAS_ALLOCATED_QTY = model.VAS_QTY - vasQty;//减少加工单明细数量
            // Runs after the quantity is set, because the status is derived from the detail passed
            // in.
            model.VAS_STATUS_SC = GetVasOrderDetailStatus(item.VAS_ORDER_ID, item.LINE_ID.ToString(), unity, model);//刷新加工单明细状态

            // This is what the outbound line still has uncovered after moving its allocation away.
            // For example, ORDER_QTY 20 with ALLOCATED_QTY 20 reduced to 10 and nothing picked or
            // shipped leaves 10, and the line becomes PartAllocated.
            var noAllocatedQty = shippingOrderDetailModel.ORDER_QTY - shippingOrderDetailModel.ALLOCATED_QTY -
                                 shippingOrderDetailModel.PICKED_QTY - shippingOrderDetailModel.SHIPPED_QTY;

            if (noAllocatedQty == 0)
            {
                // In each branch, statuses comparing greater than Allocated are left as they are.
                if (shippingOrderDetailModel.ORDER_STATUS_SC <= OrderStatus.Allocated)
                {
                    shippingOrderDetailModel.ORDER_STATUS_SC = OrderStatus.Allocated;
                }
            }
            else
            {
                if (shippingOrderDetailModel.ALLOCATED_QTY > 0)
                {
                    if (shippingOrderDetailModel.ORDER_STATUS_SC <= OrderStatus.Allocated)
                    {
                        shippingOrderDetailModel.ORDER_STATUS_SC = OrderStatus.PartAllocated;
                    }
                }
                else
                {
                    // With nothing allocated and the order not fully covered, the line goes back
                    // to New, but only when its status is at or below Allocated.
                    if (shippingOrderDetailModel.ORDER_STATUS_SC <= OrderStatus.Allocated)
                    {
                        shippingOrderDetailModel.ORDER_STATUS_SC = OrderStatus.New;
                    }
                }

            }
        }

        /// <summary>
        /// 出库拣货分配时，获取当前系统参数设置的比对依据
        /// </summary>
        private List<string> GetClassTypeByShippingPick(vas_order_detail item, CrudRepository<sku> _sku, CrudRepository<lot_template_detail> _lotTempDetails, manufacture_plan order, v_shipping_detail_list _vsodd, shipping_order_detail _sodd, List<v_shipping_pick_list> _vsod)
        {
            // Stays empty when there is no plan, when the SKU is missing, or when the SKU has no
            // lot template.
            var groupids = new List<string>();
            if (order == null)
            {
                return groupids;
            }

            var info = _sku.GetByID(item.OWNER_ID, item.SKU_ID);
            var lot_template_id = info?.LOT_TEMPLATE_ID;
            if (lot_template_id != null)
            {
                // Only lot template fields of attribute type "40" take part in the comparison.
                var lots = _lotTempDetails.GetByQuery(p => p.LOT_TEMPLATE_ID == lot_template_id && p.LOT_ATTR_TYPE == "40");
                //比对依据
                foreach (var p in _vsod)
                {
                    // For one pick, this collects a comma-terminated list of the VAS class names
                    // matched across all the lot fields.
                    string types = "";
                    foreach (var d in lots)
                    {
                        var attr = d.LOT_ATTR_VALUE;

                        // Called inside both loops, so a query runs for each pick and each lot
                        // field. The lot field's configured value is used as the GROUP_ID filter.
                        var vasClass = GetVasClass(new List<string> { attr });
                        // Reads the property named by LOT_ATTR_FIELD through reflection, once from
                        // the pick row and once from the outbound detail view.
                        var value = typeof(v_shipping_pick_list).GetProperty(d.LOT_ATTR_FIELD).GetValue(p) as string;
                        var value2 = typeof(v_shipping_detail_list).GetProperty(d.LOT_ATTR_FIELD).GetValue(_vsodd) as string;

                        // When the outbound line has no value for this field, the field
                        // contributes no class.
                        if (!string.IsNullOrEmpty(value2))
                        {
                            foreach (var g in vasClass)
                            {
                                // A class matches when it converts the pick's attribute value into
                                // the outbound line's value. Only the first matching class in the
                                // list is taken.
                                if (g.FROM_LOT_ATTRIBUTE == value && value2 == g.TO_LOT_ATTRIBUTE)
                                {
                                    types = types + g.VAS_CLASS_NAME + ",";
                                    break;
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(types))
                    {
                        var types1 = order.MANUFACTURE_PROCESSES.Split(',');
                        // The Substring removes the trailing comma added at each match.
                        var types2 = types.Substring(0, types.Length - 1).Split(',');
                        // This compares the two as sets in both directions, so order and repeats
                        // do not matter. For example, processes "A,B" and found classes "B,A,A"
                        // match, while "A" alone does not.
                        if (types1.Except(types2).Count() == 0 && types2.Except(types1).Count() == 0)
                        {
                            groupids.Add(p.PICK_ID);
                        }
                    }
                }
            }
            return groupids;
        }

        /// <summary>
        /// 查询加工类型
        /// </summary>
        /// <param name="groupIds"></param>
        /// <returns></returns>
        private List<VasClassQueryDTO> GetVasClass(List<string> groupIds)
        {
            var searchParameters = new SearchParameters();
            // A single page of up to 9999 rows is requested.
            searchParameters.PageInfo = new PageInfo
            {
                CurrentPage = 1,
                PageSize = 9999
            };
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value ="Y" });
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "GROUP_ID", Method = QueryMethod.In, Value = groupIds });
            // The class list comes from the configuration service client rather than the local
            // database.
            return  SCMConfigrationClinet.GetInstance().GetVasClassList(searchParameters);
        }

        private vas_order GetVasOrderById(string vasOrderId)
        {
            // Returns the VAS order, or throws when it is missing or Closed.
            var vasOrder = _repo.Get<vas_order>(n => n.VAS_ORDER_ID == vasOrderId);
            if (vasOrder == null)
            {
                throw new BusinessException(C.R("VAS_000265"));
            }
            if (vasOrder.VAS_STATUS_SC == VasStatus.Closed)
            {
                throw new BusinessException(C.R("VAS_000266"));
            }
            return vasOrder;
        }
        #endregion

        #region 检验

        #region 业务检验

        /// <summary>
        /// 检验生产需求单的生产类型是否是匹配的类型
        /// </summary>
        /// <param name="ManuType">生产类型："" 表示不做检查</param>
        private void CheckType(string ManuType)
        {
            // Throws when the requirement of the loaded plan cannot be found.
            var mmodel = _repo.GetQueryableByQuery<manufacture_required>(p => p.MANUFACTURE_REQUIRED_ID == _plan.MANUFACTURE_REQUIRED_ID).FirstOrDefault();

            if (mmodel == null)
            {
                throw new BusinessException(C.R("生成计划对应的生产需求单未找到"));
            }
            // The test uses string.Contains on ManuType, so it passes whenever the requirement
            // type occurs as a substring of ManuType. An empty ManuType skips the test.
            if (ManuType.Length > 0 && ManuType.Contains(mmodel.MANUFACTURE_REQUIRED_TYPE_SC) == false)
            {
                var codeSetting = new SysCodeSetting("ManufactureRequiredType");
                // The message shows the display name that the code setting gives for ManuType.
                throw new BusinessException($"{C.R("生产类型只能是")}[{codeSetting.GetDetailName(ManuType)}]");
            }
        }

        #endregion

        #region 加工单开工

        /// <summary>
        /// 加工单开工
        /// </summary>
        public void Process(string manufacturePlanId)
        {
            Init(manufacturePlanId);
            CheckExist();
            // Only a confirmed plan at status 20 can start; it moves to 30 and its begin date is
            // set to the current time.
            CheckStatus(20);
            SetTS();
            _plan.MANUFACTURE_PLAN_STATUS_SC = 30;
            _plan.MANUFACTURE_BEGIN_DATE = DateTime.Now;
            _baseService.AutoFillModelData(_plan);
            _repo.Update(_plan);
            _unitOfWork.Commit();
        }

        #endregion
        /// <summary>
        /// 删除
        /// </summary>
        public void Delete(string manufacturePlanId)
        {
            Init(manufacturePlanId);
            CheckExist();
            // Deletion is allowed only while the plan is at status 10.
            CheckStatus(10);
            _repo.Delete(_plan);
            _unitOfWork.Commit();
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close(string manufacturePlanId, bool IsCkeckStatus = false)
        {
            Init(manufacturePlanId);
            CheckExist();
            // With the flag set, only a completed plan at status 40 may be closed; otherwise any
            // plan that is not already closed can be.
            if (IsCkeckStatus)
            {
                CheckStatus(40);
            }
            _plan.MANUFACTURE_PLAN_STATUS_SC = CommonStatus.Closed;
            _baseService.AutoFillModelData(_plan);
            _repo.Update(_plan);
            _unitOfWork.Commit();
        }

        /// <summary>
        /// 检验数据
        /// </summary>
        private void CheckExist()
        {
            // Init leaves _plan null when no plan has the given id.
            if (_plan == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
        }

        /// <summary>
        /// 检验生产需求单编号
        /// </summary>
        private void CheckRequirementExist(string manufacturePlanId)
        {
            // Despite its name, the argument is looked up as a manufacture_required id. The result
            // stays cached for Requirement and CheckProcessing.
            _requirement = _repo.GetByID<manufacture_required>(manufacturePlanId);
            if (_requirement == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000191"), C.R("MANUFACTURE_REQUIRED_ID"), manufacturePlanId));
            }
        }

        /// <summary>
        /// 检验必填项
        /// </summary>
        private void CheckRequired(ManufacturePlanDTO model)
        {
            // The fields are tested in this order, and the first missing one decides the message.
            if (string.IsNullOrEmpty(model.MANUFACTURE_REQUIRED_ID))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("MANUFACTURE_REQUIRED_ID")));
            }
            if (string.IsNullOrEmpty(model.PRODUCTION_LINE_ID))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("PRODUCTION_LINE_ID")));
            }
            if (string.IsNullOrEmpty(model.MANUFACTURE_PROCESSES))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("MANUFACTURE_PROCESSES")));
            }
            if (!model.PLAN_DAY_QTY.HasValue)
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("PLAN_DAY_QTY")));
            }
        }

        /// <summary>
        /// 检验计划日计划数
        /// </summary>
        private static void CheckPlanDayQty(decimal planDayQty)
        {
            // Zero is rejected as well as negative values.
            if (planDayQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000193"), C.R("PLAN_DAY_QTY")));
            }
        }

        /// <summary>
        /// 检验加工计划生成工单服务对象
        /// </summary>
        private void CheckManufactureCreateOrder(IManufacturePlanOrder manufactureCreateOrder)
        {
            if (manufactureCreateOrder == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000194"), C.R("MANUFACTURE_REQUIRED_ID"), _plan.MANUFACTURE_REQUIRED_ID));
            }
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        private void SetDefaultFields(manufacture_plan order)
        {
            order.MANUFACTURE_PLAN_STATUS_SC = 10;
        }

        /// <summary>
        /// 检验状态
        /// </summary>
        private void CheckStatus(params int[] status)
        {
            // A closed plan is rejected before the allowed list is consulted. With no statuses
            // passed, this is the only test.
            if (_plan.MANUFACTURE_PLAN_STATUS_SC == CommonStatus.Closed)
            {
                throw new BusinessException(C.R("VAS_000195"));
            }
            // For example, CheckStatus(10) on a plan at 20 throws with the display name of status
            // 10 listed.
            if (status.Length > 0 && !status.Contains(_plan.MANUFACTURE_PLAN_STATUS_SC))
            {
                var sysCodeService = new SysCodeSetting(SysCodeSetting.MANUFACTURE_PLAN_STATUS);
                throw new BusinessException($"{C.R("VAS_000196")}[{string.Join(",", status.Select(n => sysCodeService.GetDetailName(n.ToString())))}]");
            }
        }

        /// <summary>
        /// 检验该日所在生产线是否重复
        /// </summary>
        private void CheckProdutionLineUnique(string manufacturePlanId, string productLineId, DateTime? beginDate)
        {
            // Without a begin date, the uniqueness test is skipped.
            if (!beginDate.HasValue)
            {
                return;
            }
            var date = beginDate.Value;
            // The window runs from the begin date's midnight up to, but not including, the next
            // midnight, so any time on the same day falls inside it.
            var startDate = date.Date;
            var endDate = date.Date.AddDays(1);
            // When editing, this excludes the plan being edited so that it does not clash with
            // itself.
            var currentId = IsNew ? string.Empty : _plan.MANUFACTURE_PLAN_ID;
            // The first argument is compared with MANUFACTURE_REQUIRED_ID, and both callers pass
            // the requirement id. The uniqueness scope is therefore one production line per day
            // within one requirement.
            var productionLineIds = _repo.GetQueryableByQuery<manufacture_plan>(n => n.MANUFACTURE_REQUIRED_ID == manufacturePlanId && n.MANUFACTURE_PLAN_ID != currentId && n.MANUFACTURE_PLAN_BEGIN_DATE >= startDate && n.MANUFACTURE_PLAN_BEGIN_DATE < endDate).Select(n => n.PRODUCTION_LINE_ID).Distinct().ToList();
            if (productionLineIds.Count > 0 && productionLineIds.Contains(productLineId))
            {
                throw new BusinessException(string.Format(C.R("VAS_000197"), date.Date.ToString("yyyy-MM-dd"), manufacturePlanId, productLineId, C.R("MANUFACTURE_PLAN_BEGIN_DATE")));
            }
        }

        /// <summary>
        /// 检验加工工序
        /// </summary>
        private void CheckProcessing(ManufacturePlanDTO model)
        {
            // A requirement without standard processes accepts any process list.
            if (string.IsNullOrEmpty(Requirement.MANUFACTURE_STANDARD_PROCESSES))
            {
                return;
            }
            var str = string.IsNullOrEmpty(model.MANUFACTURE_PROCESSES) ? string.Empty : model.MANUFACTURE_PROCESSES;
            if (Requirement.MANUFACTURE_STANDARD_PROCESSES == str)
            {
                return;
            }
            var srcArr = Requirement.MANUFACTURE_STANDARD_PROCESSES.Split(',');
            var destArr = str.Split(',');
            // Only missing standard processes are rejected, and extra ones are allowed. For
            // example, standard "A,B" with plan "B,A,C" passes, while plan "A" throws because B is
            // absent.
            if (srcArr.Except(destArr).Count() > 0)
            {
                var process = ConvertValueRegister.ResolveConvertValue<IConvertManufactureProcesses>();
                process.SetType(Requirement.MANUFACTURE_REQUIRED_TYPE_SC);
                var processDic = process.GetConvertDictionary();
                // The message lists every standard process by its display name, falling back to
                // the raw code when the converter has no entry for it.
                throw new BusinessException(string.Format(C.R("VAS_000198"), C.R("MANUFACTURE_PROCESSES"), string.Join(",", srcArr.Select(n => { return processDic.ContainsKey(n) ? processDic[n] : n; }))));
            }
        }

        #endregion

        /// <summary>
        /// 设置时间标记
        /// </summary>
        private void SetTS()
        {
            // A new UUID serves as the row version on each edit, confirmation and start.
            _plan.ROW_VERSION = CommonMethod.GenerateUUID();
        }

        /// <summary>
        /// 完成
        /// </summary>
        public void Completed(string manufacturePlanId)
        {
            Init(manufacturePlanId);
            CheckExist();
            // There is no status check; any existing plan, including a closed one, is set to 40.
            _plan.MANUFACTURE_PLAN_STATUS_SC = 40;
            if (_manufactureEndDate != null)
            {
                _plan.MANUFACTURE_END_DATE = _manufactureEndDate;
            }
            _baseService.AutoFillModelData(_plan);
            _repo.Update(_plan);
            _unitOfWork.Commit();
        }

        /// <summary>
        /// 根据需求单id取得计划的列表
        /// </summary>
        /// <param name="manufactureRequireId"></param>
        /// <returns></returns>
        public List<manufacture_plan> GetManufacturePlanListByRequireId(string manufactureRequireId)
        {
            var list = _repo.GetByQuery<manufacture_plan>(p => p.MANUFACTURE_REQUIRED_ID == manufactureRequireId).ToList();
            return list;
        }

        /// <summary>
        /// Relies on the _vasOrder and PutawayDetails properties being set first. It recomputes the
        /// VAS order's status from summed line quantities and then stamps the vas_status row for
        /// the given step.
        /// </summary>
        private void UpdateOrderStatus(int step, IWmsWorkContext unity, bool IsForward = true)
        {
            var _vasStatus = unity.Resolve<CrudRepository<vas_status>>();
            var _vasOrderRepo = unity.Resolve<CrudRepository<vas_order>>();                                             //加工工单主表
            var _vasOrderDetail = unity.Resolve<CrudRepository<vas_order_detail>>();                                    //加工工单明细表

            // The step number, as a string, selects the status row; a missing row throws
            // VAS_000025.
            var status = _vasStatus.GetByQuery(s => s.ORDER_ID == _vasOrder.VAS_ORDER_ID && s.STATUS == step.ToString()).FirstOrDefault();
            var order = _vasOrderRepo.GetByQuery(p => p.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID).FirstOrDefault();
            var details = _vasOrderDetail.GetByQuery(p => p.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID);

            if (status == null)
                throw new BusinessException(string.Format(C.R("VAS_000025"), step));

            var flag1 = false;
            var flag2 = false;

            var orderVasStatusSC = order.VAS_STATUS_SC;
            int vasStatus = VasStatus.New;
            var allocateQty = details.Sum(s => s.VAS_ALLOCATED_QTY).Value;
            var pickedQty = details.Sum(s => s.VAS_PICKED_QTY).Value;
            var vasedQty = details.Sum(s => s.VASED_QTY).Value;
            var putawayQty = PutawayDetails.Sum(n => n.PUTAWAY_QTY);
            var vasQty = order.TOTAL_VAS_QTY;

            //汇总状态
            if (putawayQty > 0 && putawayQty >= vasQty)
            {
                vasStatus = VasStatus.Putaway;
            }
            else if (putawayQty > 0)
            {
                vasStatus = VasStatus.PartPutaway;
            }
            else if (vasedQty > 0 && vasedQty == vasQty)
            {
                vasStatus = VasStatus.Vas;
            }
            else if (vasedQty > 0)
            {
                vasStatus = VasStatus.PartVas;
            }
            else if (pickedQty > 0 && pickedQty == vasQty)
            {
                vasStatus = VasStatus.Picked;
            }
            else if (pickedQty > 0)
            {
                vasStatus = VasStatus.PartPicked;
            }
            else if (allocateQty > 0 && allocateQty == vasQty)
            {
                vasStatus = VasStatus.Allocated;
            }
            else if (allocateQty > 0)
            {
                vasStatus = VasStatus.PartAllocated;
            }
            else
            {
                vasStatus = VasStatus.New;
            }
            order.VAS_STATUS_SC = vasStatus;

            // flag1 marks the step as finished and flag2 marks it as not started. In the example
            // of 4 of 10 allocated, step 30 gives flag1 false (4 < 10) and flag2 false.
            switch (step)
            {
                case 30:
                    flag1 = allocateQty + pickedQty + vasedQty > 0 && (allocateQty + pickedQty + vasedQty >= vasQty);
                    flag2 = allocateQty + pickedQty + vasedQty == 0;
                    break;

                case 50:
                    flag1 = pickedQty + vasedQty > 0 && (pickedQty + vasedQty >= vasQty);
                    flag2 = pickedQty + vasedQty == 0;
                    break;

                case 70:
                    flag1 = vasedQty >= vasQty;
                    flag2 = allocateQty + vasedQty == 0;
                    break;
                case 90:
                    flag1 = putawayQty > 0 && (putawayQty >= vasQty);
                    break;

                default:
                    flag1 = true;
                    break;
            }

            // A begin date is set only when none is recorded yet (null or MinValue) and this call
            // changes the order's status.
            if (!status.EXECUTE_B_DATE.HasValue || status.EXECUTE_B_DATE != null && status.EXECUTE_B_DATE == DateTime.MinValue)
            {
                if (orderVasStatusSC != vasStatus)
                {
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_BY = LoginUser.UserID;
                }
            }
            if (flag1)
            {
                status.EXECUTE_E_DATE = DateTime.Now;
                status.EXECUTE_BY = LoginUser.UserID;
            }
            // When moving backwards, the end date is always cleared, and the begin date is cleared
            // too when the step has no quantity left.
            if (!IsForward)
            {
                status.EXECUTE_E_DATE = null;
                status.EXECUTE_BY = null;
                if (flag2)
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_BY = null;
                }
            }

            status.UPDATED_DATE = DateTime.Now;
            status.UPDATED_BY = LoginUser.UserID;
        }

        /// <summary>
        /// Relies on the _vasOrder property. It recomputes the outbound order's total allocation
        /// and status from its lines, and then updates the progress row of the given step.
        /// </summary>
        private void OutUpdateOrderStatus(int step, IWmsWorkContext unity, bool IsForward = true)
        {
            var _shippingOrder = unity.Resolve<CrudRepository<shipping_order>>();                   //出库单主表
            var _shippingOrderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();      //出库单明细
            //状态
            var order = _shippingOrder.GetByQuery(s => s.SHIPPING_ORDER_ID == _vasOrder.SHIPPING_ORDER_ID).FirstOrDefault();
            var orderDetails = _shippingOrderDetail.GetByQuery(p => p.SHIPPING_ORDER_ID == _vasOrder.SHIPPING_ORDER_ID);

            if (order == null)
                throw new BusinessException(string.Format(C.R("VAS_000025"), step));
            int orderStatus = VasStatus.New;

            var allocateQty = orderDetails.Sum(s => s.ALLOCATED_QTY).Value;//已分配数量
            var pickedQty = orderDetails.Sum(s => s.PICKED_QTY).Value;//已拣货数量
            var shippedQty = orderDetails.Sum(s => s.SHIPPED_QTY).Value;//已发货数量
            var orderTotalQty = order.TOTAL_ORDER_QTY;
            // Only the allocated total is refreshed from the lines; the picked and shipped totals
            // used below are those already stored on the order.
            order.TOTAL_ALLOCATED_QTY = allocateQty;

            //汇总状态
            if (shippedQty > 0 && shippedQty == orderTotalQty)
            {
                orderStatus = OrderStatus.Shipped;
            }
            else if (shippedQty > 0)
            {
                orderStatus = OrderStatus.PartShipped;
            }
            else if (pickedQty > 0 && pickedQty == orderTotalQty)
            {
                orderStatus = OrderStatus.Picked;
            }
            else if (pickedQty > 0)
            {
                orderStatus = OrderStatus.PartPicked;
            }
            else if (allocateQty > 0 && allocateQty == orderTotalQty)
            {
                orderStatus = OrderStatus.Allocated;
            }
            else if (allocateQty > 0)
            {
                orderStatus = OrderStatus.PartAllocated;
            }
            else
            {
                orderStatus = VasStatus.New;
            }
            order.ORDER_STATUS_SC = orderStatus;
            //进度
            var processList = unity.Resolve<CrudRepository<shipping_process_list>>()
                .GetByQuery(p => p.ORDER_ID == _vasOrder.SHIPPING_ORDER_ID).OrderBy(p => p.PROCESS_STATUS).FirstOrDefault(p => p.EXECUTE_OPSTEP_SC == step);
            switch (step)
            {
                //分配
                case 20:
                    // For example, a total of 20 with 5 allocated and nothing picked or shipped is
                    // not 0, and 15 stays uncovered, so allocation is Processing.
                    var allocatedQty = order.TOTAL_ALLOCATED_QTY + order.TOTAL_PICKED_QTY + order.TOTAL_SHIPPED_QTY;//已分配数量
                    if (allocatedQty == 0)
                    {
                        processList.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else
                    {
                        var noAllocatedQty = order.TOTAL_ORDER_QTY - order.TOTAL_ALLOCATED_QTY - order.TOTAL_PICKED_QTY - order.TOTAL_SHIPPED_QTY;//未分配数量
                        if (noAllocatedQty == 0)
                        {
                            processList.PROCESS_STATUS = ProcessStatus.Complete;
                        }
                        else
                        {
                            processList.PROCESS_STATUS = ProcessStatus.Processing;
                        }
                    }
                    break;
                //拣货
                case 30:
                    if (order.TOTAL_ORDER_QTY <= 0)
                    {
                        processList.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else
                    {
                        var noPickedQty = order.TOTAL_ORDER_QTY - order.TOTAL_PICKED_QTY - order.TOTAL_SHIPPED_QTY;//未拣货数量
                        if (noPickedQty == 0)
                        {
                            processList.PROCESS_STATUS = ProcessStatus.Complete;
                        }
                        else
                        {
                            processList.PROCESS_STATUS = ProcessStatus.Processing;
                        }
                    }
                    break;
            }
            //状态
            switch (processList.PROCESS_STATUS)
            {
                case 10:
                    processList.EXECUTE_E_DATE = null;
                    processList.EXECUTE_B_DATE = null;
                    break;
                case 20:
                    processList.EXECUTE_E_DATE = null;
                    processList.EXECUTE_B_DATE = processList.EXECUTE_B_DATE ?? DateTime.Now;
                    break;
                case 30:
                    processList.EXECUTE_B_DATE = processList.EXECUTE_B_DATE ?? DateTime.Now;
                    processList.EXECUTE_E_DATE = DateTime.Now;
                    break;
            }
            CommonMethod.AutoFillModelData(processList, _unity, true, true, null);

            order.UPDATED_DATE = DateTime.Now;
            order.UPDATED_BY = LoginUser.UserID;
        }

        public delegate List<SyncResult> SaveDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null);

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            _baseDataEx = _unity.Resolve<IBaseDataServiceEx>();
        }

        /// <summary>
        /// 生成生产计划单号
        /// </summary>
        private string GenerateId()
        {
            // Draws the next number from the "MANUFACTURE_PLAN" sequence.
            return NextNumGenService.GetInstance().GenNextNumStr("MANUFACTURE_PLAN");
        }
    }
}
