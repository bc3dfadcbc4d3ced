/*
 * Prepares an empty-pallet ("EmptyLpn") shipping order for one SKU from a list of pallet IDs. Init
 * stores the SKU, the dock location and the pallet IDs. Exceute then checks the list in memory,
 * against stock rows, and against the SKU's empty-pallet inventory search, and throws a
 * BusinessException at the first rule that fails. GetProcessData builds the order DTO, reusing
 * today's open EmptyLpn order ID when one exists, with one detail line per inventory row. Exceute
 * must run first, because it is what loads the inventory list that GetProcessData reads.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingOrderProcess
{
    /// <summary>
    /// 空托出库处理
    /// </summary>
    public partial class EmptyLpnGenerateShippingOrderProcessor : IGenerateShippingOrderProcessor
    {
        private IWmsWorkContext workContext;
        private IInvService invService;
        private WMSCrudRepository repo;

        // 操作的物料编码
        private string skuId;
        // 托盘发货码头
        private string shippingPortLoc;
        private List<string> lpnIds;

        /// <summary>
        /// 托盘库存列表
        /// 注意:该属性会触发数据查询,使用的地方尽可能往后放
        /// </summary>
        private List<EmptyInvLpnQueryDTO> LpnInvs
        {
            // The search runs only on the first read and its result is kept for the life of the
            // instance; Init does not reset it.
            get
            {
                if (lpnInvs == null)
                {
                    lpnInvs = invService.SearchEmptyLpnInvs(skuId, lpnIds);
                }
                return lpnInvs;
            }
        }
        /// <summary>
        /// Backing cache for LpnInvs. GetProcessData reads this field directly, so it stays null
        /// until something has read LpnInvs.
        /// </summary>
        private List<EmptyInvLpnQueryDTO> lpnInvs;

        public EmptyLpnGenerateShippingOrderProcessor(IWmsWorkContext workContext, IInvService invService, WMSCrudRepository repo)
        {
            this.workContext = workContext;
            this.invService = invService;
            this.repo = repo;
        }

        /// <summary>
        /// Only stores its arguments and runs no query; lpnIds must be non-null because every check
        /// calls into it.
        /// </summary>
        public void Init(string skuId, string shippingPortLoc, List<string> lpnIds)
        {
            this.skuId = skuId;
            this.shippingPortLoc = shippingPortLoc;
            this.lpnIds = lpnIds;
        }

        public ShippingOrderEditDTO GetProcessData()
        {
            // Null when no open EmptyLpn order was created today, in which case the DTO carries no
            // order ID.
            var shippingOrderId = GetLpnEmptyShippingOrderId();

            // OWNER_ID comes from the first inventory row. First() cannot fail once Exceute has
            // passed, because CheckLpnSkuMatch requires a row for every pallet in a non-empty
            // list. Each detail line ships the pallet's whole INV_QTY, which CheckLpnInv has
            // already made equal to AVAILABLE_QTY.
            var dto = new ShippingOrderEditDTO
            {
                SHIPPING_ORDER_ID = shippingOrderId,
                ORDER_TYPE_SC = "EmptyLpn",
                OWNER_ID = lpnInvs.First().OWNER_ID,
                SHIPPING_PORT_LOC = this.shippingPortLoc,
                ShippingOrderDetailList = lpnInvs.Select(n => new ShippingOrderDetailEditDTO
                {
                    SKU_ID = this.skuId,                            
                    LPN_ID = n.LPN_ID,
                    ORDER_QTY = n.INV_QTY,
                }).ToList()
            };
            return dto;
        }

        private string GetLpnEmptyShippingOrderId()
        {
            // The window is today's local calendar day, open at the end: an order created at 23:59
            // today matches, and one created at 00:00 tomorrow does not.
            var startDate = DateTime.Now.Date;
            var endDate = DateTime.Now.AddDays(1).Date;
            var completedStatus = new[] { CommonStatus.Closed, CommonStatus.Cancelled };
           
            // Any EmptyLpn order that is neither Closed nor Cancelled counts as open. If several
            // match, the first row the query returns is used, since no ordering is applied.
            return repo.GetQueryableByQuery<shipping_order>(x => x.ORDER_TYPE_SC == "EmptyLpn"
                   && !completedStatus.Contains(x.ORDER_STATUS_SC) && x.CREATED_DATE >= startDate && x.CREATED_DATE < endDate, false)
                .Select(n => n.SHIPPING_ORDER_ID)
                .FirstOrDefault();
        }

        public void Exceute()
        {
            // The cheap in-memory checks come first, and the LpnInvs search is triggered only at
            // the fourth check, so an empty or duplicated list never reaches the inventory
            // queries.
            ChecLpnEmpty(lpnIds);
            CheckLpnDuplicate(lpnIds);
            CheckLpnHasInv(lpnIds);
            CheckLpnSkuMatch(lpnIds, LpnInvs);
            CheckLpnInv(LpnInvs);
        }

        private void ChecLpnEmpty(List<string> lpnIds)
        {
            if (lpnIds.Count == 0)
            {
                throw new BusinessException(C.R("没有需要出库的托盘"));
            }
        }

        /// <summary>
        /// Example: for [A, B, A] the groups are A×2 and B×1, so only A is reported.
        /// </summary>
        private void CheckLpnDuplicate(List<string> lpnIds)
        {
            var duplicateLpnIds = lpnIds.GroupBy(n => n)
                .Where(n => n.Count() > 1)
                .Select(n => n.Key)
                .ToArray();

            if (duplicateLpnIds.Length != 0)
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]重复请检查"), duplicateLpnIds.Plain(",")));
            }
        }

        /// <summary>
        /// Every pallet to ship must hold stock.
        /// </summary>
        private void CheckLpnHasInv(List<string> lpnIds)
        {
            // Collects the pallets in lpnIds that have at least one stock row with INV_QTY > 0;
            // Except then leaves the pallets with none. Example: lpnIds [A, B] with stock only on
            // A reports B.
            var lpnsWithInv = repo.GetQueryableByQuery<vinventory>(x => lpnIds.Contains(x.LPN_ID) && x.INV_QTY > 0, false).Select(x => x.LPN_ID).Distinct().ToList();
            var noInvLpnIds = lpnIds.Except(lpnsWithInv).ToList();
            if (noInvLpnIds.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有库存"), C.R("LPN_ID"), noInvLpnIds.Plain(",")));
            }
        }

        /// <summary>
        /// 检查托盘是否属于该物料
        /// </summary>
        private void CheckLpnSkuMatch(List<string> lpnIds, List<EmptyInvLpnQueryDTO> lpnInvs)
        {
            // A pallet that has stock but is absent from the SKU's empty-pallet search is reported
            // here, and the message points at SKU_ID.
            List<string> unmatchedLpns = lpnIds.Except(lpnInvs.Select(n => n.LPN_ID)).ToList();
            if(unmatchedLpns.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}有误"), C.R("LPN_ID"), unmatchedLpns.Plain(","), C.R("SKU_ID")));
            }
        }
        /// <summary>
        /// 检查该托盘库存
        /// </summary>
        private void CheckLpnInv(List<EmptyInvLpnQueryDTO> lpnInvs)
        {
            // More than one row for a pallet means its stock sits in more than one location, and
            // that is rejected.
            List<string> duplicateLpnIds = lpnInvs.GroupBy(n => n.LPN_ID).Where(n => n.Count() > 1).Select(n => n.Key).ToList();
            if (duplicateLpnIds.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]存在多个货位"), C.R("LPN_ID"), duplicateLpnIds.Plain(",")));
            }
            // Any gap between INV_QTY and AVAILABLE_QTY means part of the stock is already taken.
            // For example, INV_QTY 10 with AVAILABLE_QTY 8 rejects the pallet, so every pallet
            // that passes can ship in full.
            List<string> fullOutLpnIds = lpnInvs.Where(n => n.INV_QTY != n.AVAILABLE_QTY).Select(n => n.LPN_ID).ToList();
            if (fullOutLpnIds.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存被使用"), C.R("LPN_ID"), fullOutLpnIds.Plain(",")));
            }
        }
    }
}
