using Autofac;
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Configurations;
using SCM.WMS7.Model.Main;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Configurations;
using SCM.WMS7.Service.Common.Infrastructure;
using SCM.WMS7.Service.Common.Infrastructure.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    /// <summary>
    /// 装在单据上的出库单出库
    /// </summary>
    public partial class PickByLpnGenerateDataProcess : AppServiceBase
    {
        protected CrudRepositoryBase repo;

        protected CacheShippingOrderRelatedData shippingRelatedData;

        public PickByLpnGenerateDataProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        #region private field
        //LPN_ID
        private string lpnId;

        private string skuId;

        private decimal surplusQty;

        //出库单ID
        private List<string> shippingOrderIds;

        //库存明细
        private List<vinventory> invs;

        //出库单明细
        private List<v_shipping_detail_list> details;
        #endregion

        #region public method
        public void Init(List<string> shippingOrderIds, string lpnId)
        {
            this.lpnId = lpnId;
            this.shippingOrderIds = shippingOrderIds;
        }

#if CANNOT_COMPILE // called only by the uncalled DALBEDEXService.PickByLpn; Excuse (the step that makes the picks) is written nowhere in the tree
        /// <summary>
        /// Order matters: CheckInvs must pass before SetSkuId calls First on invs. CheckSkuUnique
        /// guarantees a single SKU, and CheckOrder uses that skuId.
        /// </summary>
        public void Process()
        {
            GetVinv();
            GetShippingdetails();
            CheckInvs();
            SetSurplusQty();
            SetSkuId();
            CheckOrder();
            Excuse();
        }
#endif

        #region 原始固定算法
        /// <summary>
        /// Spreads the pallet's remaining available quantity over the order lines in list order and
        /// returns the total taken. It consumes surplusQty. Example: surplus 10 against open
        /// quantities 4 and 8 gives 4, then 6, for a total of 10 and surplus 0.
        /// </summary>
        public decimal GeneratePickQty(List<shipping_order_detail> details)
        {
            decimal allocateQty = 0;
            foreach (var order in details)
            {
                // Open quantity is order minus allocated minus picked minus shipped. A null result
                // counts as 0.
                decimal thisNewPickQty = order.ORDER_QTY - order.ALLOCATED_QTY - order.PICKED_QTY - order.SHIPPED_QTY ?? 0;
                //如果LPN剩的可用《当前的SKU_QTY，那么需要从LPN填充进去
                if (surplusQty < thisNewPickQty)
                {
                    thisNewPickQty = surplusQty;
                    surplusQty = 0;
                }
                else
                {
                    surplusQty = surplusQty - thisNewPickQty;
                }
                allocateQty = allocateQty + thisNewPickQty;
                // Stops once the pallet is used up. Lines after that get nothing.
                if (surplusQty == 0)
                {
                    break;
                }
            }
            return allocateQty;
        }
        #endregion

        #endregion

        #region protected method
        /// <summary>
        /// 库存
        /// </summary>
        protected void GetVinv()
        {

            // Loads every inventory row on the pallet, across locations and lots.
            invs = repo.GetByQuery<vinventory>(p => lpnId == p.LPN_ID, true, true);
        }

        /// <summary>
        /// 出库单明细
        /// </summary>
        protected void GetShippingdetails()
        {
            details = repo.GetByQuery<v_shipping_detail_list>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID), true);
        }

        /// <summary>
        /// 库存可用
        /// </summary>
        protected void SetSurplusQty()
        {
            // Null AVAILABLE_QTY sums count as 0.
            surplusQty = invs.Sum(a => a.AVAILABLE_QTY) ?? 0;
        }

        protected void SetSkuId()
        {
            skuId = invs.First().SKU_ID;
        }

        /// <summary>
        /// 校验库存信息
        /// </summary>
        protected void CheckInvs()
        {
            CheckHasInvs();
            CheckSkuUnique();
            CheckInvQty();
            CheckInvAvailableQty();
        }

        /// <summary>
        /// 查出库单明细
        /// </summary>
        protected void CheckOrder()
        {
            CheckOrderDetails();
            CheckOrderHasLpnSku();
            CheckOrderHasNoPick();
        }

        private void CheckOrderDetails()
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException("该运单客户下出库订单明细不存在");
            }
        }

        private void CheckOrderHasLpnSku()
        {
            if (!details.Any(a => a.SKU_ID == skuId))
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘货品[{1}]未找到出库明细"), lpnId, skuId));
            }
        }

        private void CheckOrderHasNoPick()
        {
            // Keeps lines of the pallet's SKU that still have an open quantity above 0.
            var skuPickedEnoughOrderDetails = details.Where(a => a.SKU_ID == skuId && (a.ORDER_QTY - a.ALLOCATED_QTY - a.PICKED_QTY - a.SHIPPED_QTY ?? 0) > 0).ToList();
            if (skuPickedEnoughOrderDetails == null || !skuPickedEnoughOrderDetails.Any())
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘货品[{1}]没有待拣货的出库明细"), lpnId, skuId));
            }
        }

        #region private 校验库存
        private void CheckHasInvs()
        {
            if (invs.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]没有库存"), lpnId));
            }
        }

        private void CheckInvAvailableQty()
        {
            // Stock exists but all of it is unavailable. CheckInvQty runs first and already
            // rejects the case where both totals are 0.
            if (invs.Sum(a => a.INV_QTY) > 0 && invs.Sum(a => a.AVAILABLE_QTY) == 0)
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘可用量为0,货品属性“目的样”"), lpnId));
            }
        }

        private void CheckInvQty()
        {
            if (invs.Sum(a => a.INV_QTY) == 0 && invs.Sum(a => a.AVAILABLE_QTY) == 0)
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘无库存信息，请联系保管员核实"), lpnId));
            }
        }

        private void CheckSkuUnique()
        {
            if (invs.Select(a => a.SKU_ID).Distinct().Count() > 1)
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]库存包含多个货品,请检查"), lpnId));
            }
        }
        #endregion

        #endregion
        /// <summary>
        /// Unlike the open quantity check, this ignores SHIPPED_QTY.
        /// </summary>
        private bool HasUnallocatedQty(shipping_order_detail a)
        {
            return a.SKU_ID == skuId && (a.ORDER_QTY - a.ALLOCATED_QTY - a.PICKED_QTY) > 0;
        }
    }
}
