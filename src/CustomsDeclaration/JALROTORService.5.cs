/*
 * Validates a pick request against an outbound order and a location, then reports the available
 * inventory on the given LPN or case at that location and how much of the order's matching lines
 * is still unpicked. The order, its detail lines and the location must all exist. Inventory rows
 * must have positive available quantity and hold exactly one SKU. The order lines are narrowed to
 * that SKU, and an anonymous object combines the inventory total, the remaining order quantity and
 * the distinct case IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Dto;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Quantum.FrameWorkCore.ServicesBase;
using AutoMapper;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using MySql.Data.MySqlClient;
using SCM.Contract.Cloud.ICloudApi;
using SCM.Contract.ConvertValue.IService;
using SCM.Contract.WebWork.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.Additional;
using SCM.Contract.WMS7.Additional.Order;
using SCM.Contract.WMS7.IService;
using System.Collections.Concurrent;
using SCM.Contract.WMS7.Additional.Information;
using SCM.Contract.Cloud;
using Quantum.FrameWorkCore.Extend;
using Dapper.Contrib.Extensions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// 拣货-可用库存
        /// </summary>
        public object GetAllocateAndPickInvs(string shippingOrderId, string loc, string lpnId, string caseId)
        {
            // The empty initializer is never returned, because result is replaced by the final
            // object before the method returns.
            dynamic result = new { };
            #region 参数
            if (_repo.GetByQuery<shipping_order>(a => a.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault() == null)
            {
                throw new BusinessException(C.R("未找到出库订单"));
            }
            IList<shipping_order_detail> shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
            if (!shippingOrderDetails.Any())
            {
                throw new BusinessException(C.R("未找到出库明细"));
            }
            if (_repo.GetByQuery<location>(a => a.LOC == loc).FirstOrDefault() == null)
            {
                throw new BusinessException(C.R("货位不存在"));
            }
            #endregion

            IList<vinventory> invs = new List<vinventory>();
            // If both lpnId and caseId are given, the case query below runs second and overwrites
            // this result. If neither is given, invs stays empty and the no-stock exception is
            // thrown.
            if (!string.IsNullOrEmpty(lpnId))
            {
                invs = _repo.GetByQuery<vinventory>(a => a.LOC == loc
                && a.LPN_ID == lpnId && a.AVAILABLE_QTY > 0).ToList();
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                invs = _repo.GetByQuery<vinventory>(a => a.LOC == loc
               && a.CASE_ID == caseId && a.AVAILABLE_QTY > 0).ToList();
            }
            var skuIds = invs.Select(a => a.SKU_ID).Distinct().ToList();
            if (!invs.Any())
            {
                throw new BusinessException(C.R("没有可用库存，请重试！"));
            }
            if (skuIds.Count() > 1)
            {
                // The message names the case number when no lpnId was given, and the LPN
                // otherwise.
                throw new BusinessException(C.R((string.IsNullOrEmpty(lpnId) ? "箱号" : "LPN") + "存在多个货品代码，无法拣货，请重试！"));
            }

            // Rows whose case ID is empty or "N/A" add nothing to the returned case list.
            var caseIds = invs.Where(a => !string.IsNullOrEmpty(a.CASE_ID) && a.CASE_ID != "N/A").ToList().Select(p => p.CASE_ID).Distinct().ToList();
            //分配计划
            shippingOrderDetails = shippingOrderDetails.Where(a => skuIds.Contains(a.SKU_ID)).Where(a => { return a.ORDER_QTY == 0 ? true : ((a.ORDER_QTY - a.PICKED_QTY - a.SHIPPED_QTY) > 0) && ((a.ORDER_QTY - a.ALLOCATED_QTY - a.SHIPPED_QTY) > 0) && ((a.ORDER_QTY - a.ALLOCATED_QTY - a.PICKED_QTY) > 0); }).ToList();
            // Order lines with ORDER_QTY 0 are always kept. Take a line with ORDER 10, ALLOCATED
            // 3, PICKED 2 and SHIPPED 1: it passes the filter, and 10-3-2-1 gives 4.
            var notPickQty = (shippingOrderDetails.Sum(a => a.ORDER_QTY) - shippingOrderDetails.Sum(a => a.ALLOCATED_QTY) - shippingOrderDetails.Sum(a => a.PICKED_QTY) - shippingOrderDetails.Sum(a => a.SHIPPED_QTY)).Value;
            // ID tells the caller which identifier was used. SKU_ID and SKU_NAME come from the
            // first row, since all rows share one SKU.
            result = new
            {
                ID = string.IsNullOrEmpty(lpnId) ? "CASE_ID" : "LPN",
                SKU_ID = invs.FirstOrDefault().SKU_ID,
                SKU_NAME = invs.FirstOrDefault().SKU_NAME,
                AD_INV = invs.Sum(a => a.AVAILABLE_QTY),//总库存
                NOT_PICK_QTY = notPickQty,
                CaseIds = caseIds
            };
            return result;
        }

    }
}
