/*
 * Private helpers for the shipping container service: one recomputes container header totals from
 * their detail rows, and the others validate SKU input and throw a BusinessException with a
 * localized message on the first failed check. The move and quantity checks read the detail rows
 * of the container in the shared _order field, so that field must be set before they are called.
 * Totals are summed in memory and written back through _repo.Update on each loaded header.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Sequence;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ViewModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ExportExcel;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        #region 私有方法
        /// <summary>
        /// 更新单据总数量
        /// </summary>
        /// <param name="containerIds"></param>
        private void UpdateOrderTotalQty(List<string> containerIds)
        {
            var exec1 = _repo.GetQueryableByQuery<shipping_container_detail>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID));
            // The detail query is materialized before grouping, so grouping and summing run in
            // memory; null quantities, weights and volumes count as 0, e.g. detail quantities 3
            // and null give TOTAL_QTY 3.
            var q = exec1.ToList().Select(n => new
            {
                n.SHIPPING_CONTAINER_ID,
                n.SCONTAINER_QTY,
                n.TOTAL_GROSS_WGT,
                n.TOTAL_NET_WGT,
                n.TOTAL_VOLUME
            }).GroupBy(n => n.SHIPPING_CONTAINER_ID).ToDictionary(n => n.Key,
            n => new
            {
                TOTAL_QTY = n.Sum(m => m.SCONTAINER_QTY ?? 0),
                TOTAL_GROSS_WGT = n.Sum(m => m.TOTAL_GROSS_WGT ?? 0),
                TOTAL_NET_WGT = n.Sum(m => m.TOTAL_NET_WGT ?? 0),
                TOTAL_VOLUME = n.Sum(m => m.TOTAL_VOLUME ?? 0)
            });
            // The headers are loaded with the second argument true before their totals are
            // overwritten and passed to _repo.Update.
            var exec2 = _repo.GetByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID), true);
            foreach (var x in exec2)
            {
                // Every listed header must have at least one detail row; otherwise its id is not a
                // key in q and the lookup throws KeyNotFoundException.
                x.TOTAL_QTY = q[x.SHIPPING_CONTAINER_ID].TOTAL_QTY;
                x.TOTAL_NET_WGT = q[x.SHIPPING_CONTAINER_ID].TOTAL_NET_WGT;
                x.TOTAL_GROSS_WGT = q[x.SHIPPING_CONTAINER_ID].TOTAL_GROSS_WGT;
                x.TOTAL_VOLUME = q[x.SHIPPING_CONTAINER_ID].TOTAL_VOLUME;
                _repo.Update(x);
            }
        }
        /// <summary>
        /// 检查SKU是否存在
        /// </summary>
        /// <param name="skuIds"></param>
        private void CheckSkuExist(List<string> ownerIds, List<string> skuIds)
        {
            var skus = new List<SCM.WMS7.Model.Models.sku>();
            var skuQuery = _repo.GetQueryableByQuery<sku>(n => skuIds.Contains(n.SKU_ID));
            // An empty owner list means SKUs are matched by id alone, across all owners.
            if (ownerIds.Count > 0)
                skus = skuQuery.Where(w => ownerIds.Contains(w.OWNER_ID)).ToList();
            else
                skus = skuQuery.ToList();
            // The found rows are compared with the distinct requested ids, so duplicates in skuIds
            // pass, e.g. A,A,B with rows A and B gives 2 == 2.
            if (skus.Count != skuIds.Distinct().Count())
            {
                // The message lists each requested id that has no matching sku row.
                throw new BusinessException(C.R("Outbound_000326") + ":" + string.Join(",", skuIds.Except(skus.Select(n => n.SKU_ID))));
            }
        }
        /// <summary>
        /// 检查SKU是否存在
        /// </summary>
        /// <param name="skus"></param>
        private void CheckSkuExist(List<ShippingContainerMoveSkuDTO> skus)
        {
            var skuIds = skus.Select(n => n.SkuId).Distinct().ToList();
            // The SKUs are checked against the detail rows of the current container in _order
            // rather than against the sku table.
            var details = GetDetailsById(_order.SHIPPING_CONTAINER_ID).Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            var exec = details.GroupBy(n => n.SKU_ID);
            // Grouping by SKU counts several detail rows of one SKU once, so the group count
            // equals the distinct id count only when every SKU is on the container.
            if (exec.Count() != skuIds.Count)
            {
                throw new BusinessException(C.R("Outbound_000326") + ":" + string.Join(",", skus.Select(n => n.SkuId).Except(exec.Select(n => n.Key))));
            }
        }
        /// <summary>
        /// 检查SKU数量
        /// </summary>
        /// <param name="skus"></param>
        private void CheckSkuQuantity(List<ShippingContainerMoveSkuDTO> skus, bool isCheckTotalQty)
        {
            var skuIds = skus.Select(n => n.SkuId).ToList();
            var details = GetDetailsById(_order.SHIPPING_CONTAINER_ID).Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            var skuRules = _repo.GetByQuery<sku_rule>(n => skuIds.Contains(n.SKU_ID));
            var _skuService = _unity.Resolve<ISkuService>();
            var gropdetails = details.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var sku in skus)
            {
                // Items marked IsAll skip every quantity check.
                if (!sku.IsAll)
                {
                    if (sku.Qty <= 0)
                    {
                        throw new BusinessException(C.R("Outbound_000328") + ":" + sku.SkuId + C.R("Outbound_000329"));
                    }
                    if (isCheckTotalQty)
                    {
                        // This lookup needs the SKU on the container, so CheckSkuExist should run
                        // first; e.g. detail rows of 4 and 6 give 10, and a Qty of 12 throws.
                        var sumqty = gropdetails[sku.SkuId].Sum(n => n.SCONTAINER_QTY ?? 0);
                        if (sku.Qty > sumqty)
                        {
                            throw new BusinessException(C.R("Outbound_000328") + ":" + sku.SkuId + C.R("Outbound_000330") + ":" + sumqty);
                        }
                    }
                    // A fractional quantity is allowed when IsPLUSku is set to false; otherwise it
                    // is rejected if the SKU's rule is whole pack.
                    if (sku.Qty.HasDecimals())
                    {
                        if (sku.IsPLUSku.HasValue)
                        {
                            if (!sku.IsPLUSku.Value)
                            {
                                continue;
                            }
                        }
                        // First throws InvalidOperationException if the SKU has no sku_rule row.
                        if (_skuService.IsWholePack(skuRules.First(n => n.SKU_ID == sku.SkuId), sku.IsPLU))
                        {
                            throw new BusinessException(C.R("Outbound_000328") + ":" + sku.SkuId + C.R("Outbound_000331"));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 检查整箱数量
        /// </summary>
        /// <param name="skus"></param>
        private void CheckCaseQuantity(List<ShippingContainerReviewSkuDTO> skus, string isMix)
        {
            // Only the first item is inspected; a positive CaseQty is rejected for mixed
            // containers and requires a whole-pack rule.
            if (skus.Count > 0)
            {
                if (skus.First().CaseQty.HasValue)
                {
                    if (skus.First().CaseQty.Value > 0)
                    {
                        var skuId = skus.First().SkuId;
                        var skuRule = _repo.Get<sku_rule>(n => skuId == n.SKU_ID);
                        var _skuService = _unity.Resolve<ISkuService>();
                        if (isMix == "Y")
                        {
                            throw new BusinessException(C.R("Outbound_000332"));
                        }
                        if (!_skuService.IsWholePack(skuRule, skus.First().IsPLU))
                        {
                            throw new BusinessException(C.R("Outbound_000333"));
                        }
                    }
                }
            }
        }
        #endregion
    }
}
