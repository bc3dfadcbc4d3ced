/*
 * Prepares shipping order lines so that a stock quantity can be distributed across customers under
 * a distribution rule. A caller first runs one of the Initialize overloads. It maps the shipping
 * lines to distribution lines, records what each line already has allocated, picked or shipped,
 * copies each customer's order priority and registers the rule with the rule service.
 * CalcDistributeQty then passes a total quantity and those lines to the rule service and keeps the
 * list it gets back. GetPackQty reads the pack size of the first line's SKU. The rule service's
 * registration state and last distributed customer carry over between these calls.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.WebFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Contract;
using SCM.WMS7.Service.Contract.ContractProcessor;
using SCM.WMS7.Service.Front;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.StoreProvider.Common;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 分货
    /// </summary>
    public partial class InvDistributeService
    {
        /// <summary>
        /// Work context received by the constructor, also used to resolve the SKU owner in
        /// GetPackQty.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Holds the registered rule and the last distributed customer; CalcDistributeQty and
        /// LastDistrbuteCustomerId both check its registration state.
        /// </summary>
        private DistributeRuleService _ruleService;
        private SkuPackService _skuPackService;
        /// <summary>
        /// 分货的目标步骤
        /// </summary>
        private int _toShippingStep = OrderStatus.Allocated;
        /// <summary>
        /// 分货的策略代码
        /// </summary>
        private string _distributeReleId;
        /// <summary>
        /// 分货容器id
        /// </summary>
        private string _shippingContainerId;
        /// <summary>
        /// 发货参数-分配行重排
        /// </summary>
        private List<DistributeDetailQueryDTO> _distributeDetails { get; set; }

        /// <summary>
        /// Only the first Initialize overload sets this and the container id; the rule-object
        /// overload leaves them as they were.
        /// </summary>
        private ShippingOrderOptions _options;

        /// <summary>
        /// 最后分配的客户,当返回为空时,没有分配规则!!
        /// </summary>
        public string LastDistrbuteCustomerId {
            get {
                // Null means either that registration did not succeed or that no customer has been
                // distributed yet.
                if (!_ruleService.IsRegisterSucceed || _ruleService.LastDistrbuteCustomer == null) return null;
                return _ruleService.LastDistrbuteCustomer.CUSTOMER_ID;
            }
        }
        public InvDistributeService(IWmsWorkContext unity)
        {
            _unity = unity;
            // InitUnity is called once here, so it has run before either Initialize overload can
            // be called.
            InitUnity();
        }
        /// <summary>
        /// 初始化分货参数，必须先初始化，在设置分货策略
        /// </summary>
        public void Initialize(List<ShippingOrderDetailQueryDTO> shippingDetails, string distributeReleId, ShippingOrderOptions options = null, string shippingContainerId = null)
        {
            _distributeReleId = distributeReleId;
            _shippingContainerId = shippingContainerId;
            this._options = options;
            // With a null or empty list nothing is mapped or registered, and the earlier
            // distribution lines and rule state stay as they were.
            if (shippingDetails != null && shippingDetails.Count > 0)
            {
                var customerIds = shippingDetails.Select(n => n.CUSTOMER_ID).ToList();
                var customer = _repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));
                _distributeDetails = WmsAutoMapper.Mapper.Map<List<ShippingOrderDetailQueryDTO>, List<DistributeDetailQueryDTO>>(shippingDetails);
                foreach (var detail in _distributeDetails)
                {
                    // Each mapped line is matched back to its source by order id and line id.
                    // Example: allocated 5, picked 2 and shipped 1 give DISTRIBUTED_QTY 8.
                    var shipping = shippingDetails.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                    detail.DISTRIBUTED_QTY = shipping.ALLOCATED_QTY + shipping.PICKED_QTY + shipping.SHIPPED_QTY;
                    var custom = customer.FirstOrDefault(n => n.CUSTOMER_ID == detail.CUSTOMER_ID);
                    // Every line's customer must exist. One missing customer aborts the whole
                    // initialization with a business error naming that id.
                    if (custom == null)
                    {
                        throw new BusinessException(C.R("Inv_000077") + detail.CUSTOMER_ID);
                    }
                    detail.ORDER_PRIOR = (int?)custom.ORDER_PRIOR;
                }
                // Falls back to the rule of the first line's owner; only that first line is
                // consulted, even when the lines have different owners.
                if (string.IsNullOrEmpty(_distributeReleId))
                {
                    //如果策略代码为空，则取第一条发货单的客户策略
                    var ownerId = shippingDetails.First().OWNER_ID;
                    var owner = _repo.GetByID<owner>(ownerId);
                    _distributeReleId = owner.DISTRIBUTE_RULE_ID;
                }
                _ruleService.RegisterRule(_distributeReleId);
            }
        }

        public void Initialize(List<ShippingOrderDetailQueryDTO> shippingDetails, distribute_rule rule, List<customer> customerlist = null)
        {
            _distributeReleId = rule.DISTRIBUTE_RULE_ID;
            if (shippingDetails != null && shippingDetails.Count > 0)
            {
                // Blank customer ids are dropped; when none remain, no lookup is made and
                // ORDER_PRIOR keeps its mapped value.
                var customerIds = shippingDetails.Select(n => n.CUSTOMER_ID).Where(w => !string.IsNullOrEmpty(w)).ToList();
                List<customer> customer = new List<customer>();
                if (customerIds.Any())
                {
                    // A supplied customer list is filtered in memory, so the repository is not
                    // queried.
                    if (customerlist != null)
                    {
                        customer = customerlist.Where(w => customerIds.Contains(w.CUSTOMER_ID)).ToList();
                    }
                    else
                    {
                        customer = _repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));
                    }
                }
                _distributeDetails = WmsAutoMapper.Mapper.Map<List<ShippingOrderDetailQueryDTO>, List<DistributeDetailQueryDTO>>(shippingDetails);
                foreach (var detail in _distributeDetails)
                {
                    var shipping = shippingDetails.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                    detail.DISTRIBUTED_QTY = shipping.ALLOCATED_QTY + shipping.PICKED_QTY + shipping.SHIPPED_QTY;
                    // Priorities are copied only if at least one customer was found. In that case
                    // a line whose customer is absent, including one with a blank id, still
                    // throws.
                    if (customer.Any())
                    {
                        var custom = customer.FirstOrDefault(n => n.CUSTOMER_ID == detail.CUSTOMER_ID);
                        if (custom == null)
                        {
                            throw new BusinessException(C.R("Inv_000077") + detail.CUSTOMER_ID);
                        }
                        detail.ORDER_PRIOR = (int?)custom.ORDER_PRIOR;
                    }
                }

                // Registers the given rule object directly instead of looking it up by id.
                _ruleService.RegisterRuleModel(rule);
            }
        }

        /// <summary>
        /// 通过货主获取客户分配规则Id
        /// </summary>
        /// <returns></returns>
        public string GetDistributeRuleId(string ownerId)
        {
            // Reads the same owner field that the first Initialize overload falls back to when no
            // rule id is given.
            return _repo.GetByID<owner>(ownerId).DISTRIBUTE_RULE_ID;
        }
        /// <summary>
        /// 设置上一次分配的客户Id
        /// </summary>
        /// <param name="customerId"></param>
        public void SetLastDistrbuteCustomer(string customerId)
        {
            _ruleService.SetLastDistrbuteCustomer(customerId);
        }

        /// <summary>
        /// 设置分货目标步骤
        /// </summary>
        /// <param name="step">SHIPPING_STEP</param>
        public void SetShippingStep(int step)
        {
            // A step outside Allocated..Shipped is ignored without an error, so the previous step,
            // initially Allocated, is kept.
            if (step >= OrderStatus.Allocated && step <= OrderStatus.Shipped)
            {
                _toShippingStep = step;
            }
        }
        /// <summary>
        /// 计算分货数量
        /// </summary>
        /// <param name="totalQty">
        /// 库存总数量
        /// </param>
        public void CalcDistributeQty(decimal totalQty)
        {
            // Fails with the rule id appended when registration did not succeed, for example when
            // Initialize received no lines.
            if (!_ruleService.IsRegisterSucceed)
            {
                throw new BusinessException(C.R("Inv_000078") + ":" + _distributeReleId);
            }
            // The returned list replaces the stored lines, so a second call starts from the result
            // of the first.
            _distributeDetails = _ruleService.CalcDistributeQty(totalQty, _distributeDetails, "3");
        }
        /// <summary>
        /// 获取包装单位
        /// </summary>
        /// <returns></returns>
        public decimal GetPackQty()
        {
            // With no lines the pack size defaults to 1.
            if (_distributeDetails == null || _distributeDetails.Count == 0) return decimal.One;
            // Only the first line's owner and SKU are used. The case pack's size is returned when
            // one exists; otherwise the each pack's size is used.
            _skuPackService.SetData(
                CommonMethod.ConvertSkuOwner(_distributeDetails.First().OWNER_ID, _unity),
                _distributeDetails.First().SKU_ID);
            if (_skuPackService.CasePack == null) return _skuPackService.EAPack.PACK_QTY.Value;
            return _skuPackService.CasePack.PACK_QTY.Value;
        }
        private void CheckCanDistribute(List<DistributeDetailQueryDTO> details)
        {
            // Rejects a null or empty list with a business error before any distribution runs.
            if (details == null || details.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Distribute_000005"));
            }
        }
    }
}
