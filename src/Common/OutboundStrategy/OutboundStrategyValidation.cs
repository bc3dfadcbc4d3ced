/*
 * Base for outbound strategy checks. Each instance is built for one rule, one order detail and its
 * picks, and resolves the repository and cached owner data from the work context. It must receive
 * the order's related data through SetRelatedData before Check runs. Subclasses read the order,
 * customer, SKU, lots and shipping-container state through protected properties, several of which
 * cache their first result for the life of the instance. ValidSteps tells the builder at which
 * steps the check applies; null means every step.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using Microsoft.Extensions.DependencyInjection;


namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略验证
    /// </summary>
    public abstract class OutboundStrategyValidation:IHasRelatedData
    {
         private IWmsWorkContext _unity;
         /// <summary>
         /// Protected so subclasses can read entities that no other property exposes, such as the
         /// customer record.
         /// </summary>
         protected CrudRepositoryBase _repo;
         private shipping_order _order;
         private shipping_order_detail _detail ;
         private List<shipping_pick_detail> _picks;
         private validation_ot_rule_detail _rule;
         private ShippingOrderRelatedData _relatedData;

        protected OutboundStrategyValidation(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail, List<shipping_pick_detail> picks)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            // Cached owner data, used by DetailSku, DetailSkuUdf and Sku for their lookups.
            evviro = unity.Resolve<CacheOwnerInfo>();
            _rule = rule;
            _detail = detail;
            _picks = picks;
        }

        /// <summary>
        /// 策略类型
        /// </summary>
        public abstract SCM.WMS7.DTO.Enum.OutboundStrategy Strategy { get; }

        /// <summary>
        /// 执行验证
        /// </summary>
        public abstract void Check();

        /// <summary>
        /// 有效步骤，Null代表全部适用(默认null)
        /// </summary>
        public virtual List<int> ValidSteps { get { return null; } }

        /// <summary>
        /// 是否所有流程步奏都适用
        /// </summary>
        public bool IsValidAllStep => ValidSteps == null;
        
        /// <summary>
        /// Must be called before any member that reads related data; the builder calls it for every
        /// strategy it returns.
        /// </summary>
        public void SetRelatedData(ShippingOrderRelatedData relatedData)
        {
            _relatedData = relatedData;
        }

        /// <summary>
        /// 订单相关数据(防止EF实体被跟踪)
        /// </summary>
        private ShippingOrderRelatedData RelatedData
        {
            get
            {
                // Reading related data through this property before SetRelatedData fails here with
                // an ArgumentNullException.
                if (_relatedData == null)
                {
                    throw new System.ArgumentNullException(nameof(ShippingOrderRelatedData));
                }

                return _relatedData;
            }
        }

        /// <summary>
        /// 获取流程
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        protected shipping_process_list GetProcess(int step) => _relatedData.GetProcess(step);

        //订单
        protected shipping_order Order => _order ?? (_order = _relatedData.GetOrder());
        
        //客户
        protected shipping_trade_partner Parter => _relatedData.GetParter();
        //订单明细
        protected shipping_order_detail Detail => _detail;
        //拣货明细
        protected List<shipping_pick_detail> Picks => _picks;

        //订单出库明细货品信息
        protected sku DetailSku => evviro.GetSku(_detail.SKU_OWNER_ID, _detail.SKU_ID);

        //订单出库明细货品自定义信息
        protected sku_udf DetailSkuUdf => evviro.GetSkuUdf(_detail.SKU_OWNER_ID, _detail.SKU_ID);

        //拣货明细货品信息
        protected string SkuId => Picks?.FirstOrDefault()?.SKU_ID ?? _detail.SKU_ID;
        
        private sku _sku;
        private sku_rule _skuRule;
        //拣货明细货品信息
        protected sku Sku => _sku ?? evviro.GetSku(_detail.SKU_OWNER_ID, SkuId);
        
        /// <summary>
        /// Read-only access to the same repository instance held in _repo.
        /// </summary>
        protected CrudRepositoryBase Repo => _repo;
        
        /// <summary>
        /// Assigned in the constructor from the work context.
        /// </summary>
        protected CacheOwnerInfo evviro;

        /// <summary>
        /// Computed on first use and then kept for the life of the instance.
        /// </summary>
        private List<string> _pickIdsInContainer;
        /// <summary>
        /// 拣货明细在容器里
        /// </summary>
        protected List<string> PickIdsInContainer
        {
            get
            {
                string[] pickIds;
                if (_pickIdsInContainer == null)
                {
                    // Pick ids of this detail's picks. For example, picks P1, P2 and P3, with
                    // container details keyed by P1 and P3, give [P1, P3]; its count of 2 is below
                    // the 3 picks.
                    pickIds = Picks.Select(n => n.PICK_ID).ToArray();
                    // The container-detail map is keyed by pick id, and only the keys that belong
                    // to these picks are kept.
                    _pickIdsInContainer = RelatedData.GetShippingContainerDetails().Keys.Where(n=>pickIds.Contains(n)).ToList();
                }
                return _pickIdsInContainer;
            }
        }

        /// <summary>
        /// 拣货明细对应容器的状态
        /// </summary>
        protected List<shipping_container_status> ShippingContainerStatus
        {
            get
            {
                // The list is rebuilt on every read, unlike PickIdsInContainer.
                var s = new List<shipping_container_status>();
                //拣货明细对应的出库容器单id
                var shippingContainerIds = RelatedData.GetShippingContainerDetails()
                    .Where(n => PickIdsInContainer.Contains(n.Key)).SelectMany(n=>n.Value).Distinct().ToArray();
                //出库容器作业状态
                var shippingContainerStatusDic = RelatedData.GetShippingContainerStatus();
                // Each distinct container id gathered from the picks' entries is looked up in the
                // status map, and all of its records are appended; an id missing from the map
                // throws KeyNotFoundException.
                foreach (var shippingContainerId in shippingContainerIds)
                {
                    s.AddRange(shippingContainerStatusDic[shippingContainerId]);
                }
                return s;
            }
        }

        /// <summary>
        /// 配置详细
        /// </summary>
        protected validation_ot_rule_detail Rule => _rule;
        
        #region 补充上下文数据属性

        /// <summary>
        /// Lot attributes keyed by LOT, loaded once with a single repository call covering all
        /// distinct lots of the picks.
        /// </summary>
        private Dictionary<string, lot_attribute> _lotAttrDic;
        /// <summary>
        /// 数据缓存批次属性
        /// </summary>
        protected Dictionary<string,lot_attribute> LotAttrDic
        {
            get
            {
                // With no picks the map stays null, so callers get null.
                if (_lotAttrDic == null && _picks != null)
                {
                    var lots = _picks.Select(x => x.LOT).Distinct().ToList();
                    // ToDictionary throws if the result holds the same LOT twice.
                    _lotAttrDic = _repo.GetByIDs<lot_attribute>(x => x.LOT, lots)
                        .ToDictionary(x => x.LOT, n => n);
                }

                return _lotAttrDic;
            }
    }

        #endregion
    }
}
