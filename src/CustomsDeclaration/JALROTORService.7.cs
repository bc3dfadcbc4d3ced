/*
 * Decides whether each open stockup line of a shipping order takes a whole pallet or single cases,
 * and carries out a pick by location, pallet and case against those lines. CheckFCLorPallet loads
 * the order and its stockup details and compares each owner/SKU/LPN group with the inventory on
 * that LPN. It writes "LPN" or "CASE" into SSD_UDF1 and commits all updates together at the end.
 * LpnCaseStockupPick locks the order and spreads the requested quantity over matching inventory
 * rows per SKU. It then reuses the same query model to find open stockup details and hands a
 * detail-to-quantity map to ShippingOrderStockupConfirmAppService. CheckInvs rejects an empty
 * inventory result.
 */
using Microsoft.EntityFrameworkCore.Internal;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.ED.Enums;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extension;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Parameter;
using SCM.WMS7.DTO.Api.Returns;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BaseModel;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.CustomsDeclaration.JALROTOR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IDEnumerable = Quantum.FrameWorkCore.Extension.IEnumerable;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// 检查出库单带PALLET的lpn为整托还是混托
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public string CheckFCLorPallet(string shippingOrderId)
        {
            // Validation failures come back as message strings, and an empty string means the
            // order was classified and committed.
            try
            {
                if (string.IsNullOrEmpty(shippingOrderId))
                {
                    return "出库单号不能为空";
                }

                shipping_order shippingOrderModel = _repo.GetByID<Model.Models.shipping_order>(new object[1] {
            shippingOrderId });
                if (shippingOrderModel == null)
                {
                    return "出库单" + shippingOrderId + "不存在";
                }

                // All stockup details are loaded regardless of status; they are split by status
                // below, and rows in any other status are left unchanged.
                List<shipping_stockup_detail> shippingDetailList = _repo.GetByQuery<shipping_stockup_detail>((shipping_stockup_detail s) => s.SHIPPING_ORDER_ID == shippingOrderId);
                if (!shippingDetailList.Any())
                {
                    return "出库单" + shippingOrderId + "没有备货明细";
                }

                // Lines in New or PartStockup are the ones tested for whole-pallet picking;
                // ThorStockup lines are always marked CASE further down.
                List<int> status = new List<int> { DTO.Enum.OrderStockupStatus.New, DTO.Enum.OrderStockupStatus.PartStockup };

                List<shipping_stockup_detail> FullStockDetail = shippingDetailList.Where((s) =>
                    IDEnumerable.Contains(status, s.STOCKUP_STATUS_SC)).ToList();

                List<shipping_stockup_detail> TotalPicDetail = shippingDetailList.Where(
                    s => s.STOCKUP_STATUS_SC == DTO.Enum.OrderStockupStatus.ThorStockup).ToList();

                //new
                if (FullStockDetail.Any())
                {
                    List<decimal?> lineIds = FullStockDetail.Select(s=>s.ORDER_LINE_ID).Distinct().ToList();
                    List<string> lpns = FullStockDetail.Select(s=>s.LPN_ID).Distinct().ToList();

                    List<shipping_detail_udf> soUDFList = _repo.GetByQuery<Model.Models.shipping_detail_udf>((s) => s.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(s.LINE_ID));

                    // All rows on the order's pallets, reserved ones included. A pallet whose stock
                    // is fully reserved has no available rows, which makes the method return early below.
                    List<vinventory_std> vinvs = _repo.GetByQuery<vinventory_std>((s) => s.OWNER_ID == shippingOrderModel.OWNER_ID && lpns.Contains(s.LPN_ID));

                    // Each key is one owner/SKU/pallet combination, so several order lines for the
                    // same SKU on one pallet are judged together.
                    var dics = FullStockDetail.GroupBy(g => new { g.OWNER_ID, g.SKU_ID, g.LPN_ID }).ToDictionary(s => s.Key, s => s.ToList());

                    foreach (var dic in dics)
                    {
                        string ownerId = dic.Key.OWNER_ID;
                        string skuId = dic.Key.SKU_ID;
                        string lpn = dic.Key.LPN_ID;
                        List<shipping_stockup_detail> ssdList = dic.Value;

                        decimal? ssdQty = ssdList.Sum(s => s.STOCKUP_QTY);

                        List<vinventory_std> vinvList = vinvs.Where(l => l.LPN_ID == lpn).ToList();

                        // This return skips the Commit at the end, so no commit happens for lines
                        // already updated in earlier groups.
                        if (!vinvList.Any(s => s.AVAILABLE_QTY > 0))
                            return "出库单备货明细中，当前lpn【" + lpn + "】下没有库存数据";

                        decimal invQty = vinvList.Sum(s => s.INV_QTY);

                        decimal? avaiQty = vinvList.Sum(s => s.AVAILABLE_QTY);

                        decimal skuInvQty = vinvList.Where(s => s.SKU_ID == skuId).ToList().Sum(s => s.INV_QTY);

                        // A pallet counts as whole only if nothing on it is reserved (INV_QTY
                        // equals AVAILABLE_QTY) and the group's stockup total equals both the
                        // pallet total and this SKU's total, so the pallet holds only this SKU and
                        // the order takes all of it. Example: 100 of one SKU, all available, with
                        // lines of 60 and 40 gives LPN; if 10 were reserved, 90 ≠ 100 gives CASE.
                        if (invQty == avaiQty &&
                            invQty == ssdQty && skuInvQty == ssdQty)
                        {
                            var soLineDic = ssdList.GroupBy(s => s.ORDER_LINE_ID).ToDictionary(s => s.Key, s => s.ToList());

                            foreach (var ssd in ssdList)
                            {
                                ssd.SSD_UDF1 = "LPN";
                                // SSD_UDF2 records which pallet the whole-pallet pick refers to.
                                ssd.SSD_UDF2 = lpn;
                                _repo.Update(ssd);

                            }
                            continue;
                        }

                        foreach (var ssd in ssdList)
                        {
                            ssd.SSD_UDF1 = "CASE";
                            _repo.Update(ssd);
                        }
                    }
                }

                //拣货中
                if (TotalPicDetail.Any())
                {
                    foreach (var ssd in TotalPicDetail)
                    {
                        ssd.SSD_UDF1 = "CASE";
                        _repo.Update(ssd);
                    }
                }

                // One commit covers both the LPN/CASE updates and the ThorStockup updates.
                _unitofWork.Commit();

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return string.Empty;
        }
        /// <summary>
        /// 按照lpn拣货
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        /// <param name="loc">库位</param>
        /// <param name="lpnId">原托盘</param>
        /// <param name="toLpnId">目的托盘</param>
        /// <param name="caseId">箱码</param>
        /// <param name="pickedQty">拣货数量</param>
        public void LpnCaseStockupPick(string shippingOrderId, string loc, string lpnId, string toLpnId, string caseId, decimal pickedQty)
        {
            using FunctionStatusProxyService.QuantumLockManagerProxy lockOrder = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null);

            // The lock is scoped to the current warehouse and released when the using scope ends,
            // so it covers the whole pick, including ManualStockupConfirm.
            lockOrder.SetWhId(CommonMethod.GetWhGid(_unity));

            lockOrder.Lock();

            shipping_order shippingOrderModel = _repo.Get<Model.Models.shipping_order>(p => p.SHIPPING_ORDER_ID == shippingOrderId);

            CheckShippingOrderExists(shippingOrderModel);

            CheckShippingOrderStatus(shippingOrderModel);

            QueryModel queryModel = new QueryModel();

            // LOC and OWNER_ID are always applied; LPN_ID and CASE_ID are added only when given,
            // so a blank pallet picks across every pallet at the location.
            queryModel.Items.Add(new ConditionItem("LOC", QueryMethod.EqualTo, loc));

            queryModel.Items.Add(new ConditionItem("OWNER_ID", QueryMethod.EqualTo, shippingOrderModel.OWNER_ID));

            if (!string.IsNullOrWhiteSpace(lpnId))
            {
                queryModel.Items.Add(new ConditionItem("LPN_ID", QueryMethod.EqualTo, lpnId));
            }

            if (!string.IsNullOrWhiteSpace(caseId))
            {
                queryModel.Items.Add(new ConditionItem("CASE_ID", QueryMethod.EqualTo, caseId));
            }

            // 查询库存
            List<vinventory_std> invList = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo
                .GetQueryableByQuery<vinventory_std>(p => p.INV_QTY > new decimal(0), false), queryModel, "")
                .OrderBy(p => p.SKU_ID)
                .ToList();

            CheckInvs(invList);

            // The requested quantity is checked against the total available quantity before any
            // allocation; AVAILABLE_QTY is read with .Value here.
            CheckQty(pickedQty, invList.Sum(p => p.AVAILABLE_QTY.Value));

            // Maps each SKU_ID to the total quantity taken from its inventory rows.
            Dictionary<string, decimal> skuQtyAndConditionCaseIdTupleList = new Dictionary<string, decimal>();

            foreach (vinventory_std inv in invList)
            {
                decimal thisPickedQty;

                // The allocation is greedy. Example: request 30 over rows with 20 and 25
                // available; the first row gives 20 (10 left), the second gives 10, and the loop
                // stops.
                if (inv.AVAILABLE_QTY > pickedQty)
                {
                    thisPickedQty = pickedQty;

                    pickedQty = new decimal(0);
                }
                else
                {
                    thisPickedQty = inv.AVAILABLE_QTY.GetValueOrDefault();

                    pickedQty = CommonMethod.GetDecReduce(pickedQty, inv.AVAILABLE_QTY);
                }

                if (skuQtyAndConditionCaseIdTupleList.ContainsKey(inv.SKU_ID))
                {
                    skuQtyAndConditionCaseIdTupleList[inv.SKU_ID] = skuQtyAndConditionCaseIdTupleList[inv.SKU_ID] + thisPickedQty;
                }
                else
                {
                    skuQtyAndConditionCaseIdTupleList.Add(inv.SKU_ID, thisPickedQty);
                }

                // Once the request is used up, the remaining rows add no SKU entries.
                if (pickedQty <= decimal.Zero)
                {
                    break;
                }
            }

            // 查询备货明细用到的查询条件
            queryModel.Items.RemoveAll(p => p.Field == "LPN_ID");

            queryModel.Items.RemoveAll(p => p.Field == "CASE_ID");

            queryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.EqualTo, shippingOrderId));

            queryModel.Items.Add(new ConditionItem("SKU_ID", QueryMethod.In, skuQtyAndConditionCaseIdTupleList.Keys.ToArray()));

            // 查询备货明细集合
            int?[] uncompletedStockupStatus = new int?[] 
            { DTO.Enum.OrderStockupStatus.New, DTO.Enum.OrderStockupStatus.PartStockup };

            // Only details that still have an open quantity (STOCKUP_QTY > PICKED_QTY) and are in
            // New or PartStockup are eligible.
            List<shipping_stockup_detail> stockupDetailList = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo
                .GetQueryableByQuery<shipping_stockup_detail>(p => p.STOCKUP_QTY > p.PICKED_QTY &&
                uncompletedStockupStatus.Contains((int?)p.STOCKUP_STATUS_SC), false), queryModel, "")
                .ToList();

            CheckShppingStockupDetailExists(stockupDetailList);

            // The allocated total must fit within the remaining open quantity of those details.
            CheckQty(skuQtyAndConditionCaseIdTupleList.Sum(p => p.Value), stockupDetailList.Sum(p =>
                 CommonMethod.GetDecReduce(p.STOCKUP_QTY, p.PICKED_QTY)));

            // 计算库存分配给备货明细的数量映射字典
            Dictionary<shipping_stockup_detail, decimal> inventoryAllocationMap =
                OrganizationStockupDictory(stockupDetailList, skuQtyAndConditionCaseIdTupleList);

            // 执行备货
            ShippingOrderStockupConfirmAppService shippingOrderStockupConfirmAppService =
                _unity.Resolve<ShippingOrderStockupConfirmAppService>();

            // UDF1 carries the destination pallet and UDF2 the case; UDF6 is copied from the
            // order's shipping_udf and is null when that row is absent.
            DTO.Api.UDFSettingDTO UdfSetting = new DTO.Api.UDFSettingDTO();

            UdfSetting.UDF1 = toLpnId;

            UdfSetting.UDF2 = caseId;

            UdfSetting.UDF6 = _repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == shippingOrderId)?.SO_UDF6;

            //扩展行实现
            GenerateShippingStockupDetail extraResource = _unity.Resolve<GenerateShippingStockupDetail>();
            // The whole queried inventory list is passed in, including rows that gave nothing to
            // this pick.
            extraResource.Init(invList);

            // The target inventory key carries only the destination pallet, and it is null when
            // toLpnId is blank.
            shippingOrderStockupConfirmAppService.ManualStockupConfirm(
                shippingOrderId, inventoryAllocationMap, new InvKeyDTO(null, null, string.IsNullOrWhiteSpace(toLpnId) ? null : toLpnId, null), UdfSetting, extraResource);
        }

        #region
        /// <summary>
        /// A null or empty inventory list raises a BusinessException, which stops the pick before
        /// any quantity check.
        /// </summary>
        private void CheckInvs(List<vinventory_std> invList)
        {
            if (invList == null || !invList.Any())
            {
                throw new BusinessException("未查询到符合条件的库存,请检查!".R());
            }
        }
        #endregion
    }
}
