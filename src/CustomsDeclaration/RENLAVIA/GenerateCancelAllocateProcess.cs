/*
 * Default allocation-cancel generator for a single shipping order, built on the cache and unit of
 * work passed to the constructor. Init records the order id and registers it with the cache.
 * GetProcessData then reads the order and its picks back from that cache, checks both, and returns
 * each pick with the quantity it still has allocated. Init has to run before GetProcessData.
 */
using Quantum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ModelEx.MyBatisEx;
using SCM.Contract.Common.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
    /// <summary>
    /// 销毁预占-预占明细生成默认
    /// </summary>
    public partial class GenerateCancelAllocateProcess : IGenerateShippingPickDetailProcess
    {
        /// <summary>
        /// 基础数据的缓存
        /// </summary>
        private CacheShippingOrderRelatedData _relatedData;

        /// <summary>
        /// ef事务
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// 出库订单id
        /// </summary>
        private string shippingOrderId;

        /// <summary>
        /// 出库订单
        /// </summary>
        private shipping_order order;

        /// <summary>
        /// 分配明细数据
        /// </summary>
        private List<shipping_pick_detail> pickDetails;

        /// <summary>
        /// 默认的取消预占处理器
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="unitOfWorkWrap"></param>
        public GenerateCancelAllocateProcess(CacheShippingOrderRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            _relatedData = relatedData;
            _unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// 初始化生成器
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void Init(string shippingOrderId)
        {
            this.shippingOrderId = shippingOrderId;
            // GetProcessData later reads the order and picks from this same cache, so registration
            // happens here, before any read.
            _relatedData.Register(shippingOrderId);
        }

        /// <summary>
        /// 处理的库存明细和该库存的预占量
        /// </summary>
        /// <returns></returns>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // Loading comes first because both checks read the fields it sets; the order check
            // runs before the pick check, so a missing order is reported ahead of missing picks.
            SetRelationData();
            CheckOrder();
            CheckPickDetail();
            // Value cannot throw here, because SetRelationData kept only picks whose ALLOCATED_QTY
            // is greater than zero, and that excludes nulls.
            return pickDetails.ToDictionary(n => n, n => n.ALLOCATED_QTY.Value);
        }

        /// <summary>
        /// 检测出库订单
        /// </summary>
        private void CheckOrder()
        {
            if (order == null)
            {
                // The order id is appended to the message so the failing order can be identified.
                throw new BusinessException( "未查询到出库订单" + shippingOrderId);
            }
        }

        /// <summary>
        /// 检测分配明细
        /// </summary>
        private void CheckPickDetail()
        {
            if (pickDetails.IsEmpty())
            {
                // Reached both when the order has no picks and when all of its picks have zero or
                // null allocation.
                throw new BusinessException( "出库订单" + shippingOrderId + "未查询到可取消的分配明细");
            }
        }

        /// <summary>
        /// Loads the order and its picks that still hold a positive allocation.
        /// </summary>
        private void SetRelationData()
        {
            this.order = _relatedData.GetOrder();
            // The comparison on a nullable decimal is false for null, so picks with 5, 0 and null
            // allocated keep only the one with 5.
            this.pickDetails = _relatedData.GetPicks().Where(p => p.ALLOCATED_QTY > 0).ToList();
        }
    }
}
