/*
 * Caps the quantity that may be allocated for one combo (BOM) order line and keeps per-pallet set
 * counts in step with the allocations made. CheckMathCaseAllocate works in one of two ways. For
 * the BOM's main component, it picks pallets from lpn_bom set stock and caps the line at available
 * sets times BOM_QTY. For any other component, it caps the line by what the main component line
 * has already consumed and copies the main allocation's pallet, case, location and rules.
 * UpdateAllocateBomInfo then raises or lowers ALLOCATED_SET_QTY on the lpn_bom rows that the main
 * component's pick details use. It changes the loaded entities in place and does not save them
 * itself.
 */
using Azure.Extensions.AspNetCore.Configuration.Secrets;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WebWork.Service;
using SCM.Contract.Common;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.ICRepository;
using SCM.ICRepository.ICommonRepository;
using SCM.IWMS7Repository;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.DTO;
using SCM.WMS7.Model.EF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using SCM.Contract.Cloud.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Message.IService;
using SCM.WMS7.Model.Models.Dto;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Log;
using Panda.DynamicWebApi.Attributes;
using Dapper;
using SCM.Contract.WMS7.View;
using System.Data;
using MySqlConnector;
using SCM.Contract.WebWork.IService;
using static System.Net.Mime.MediaTypeNames;
using Quantum.FrameWorkCore.TaskEx;
using Quantum.FrameWorkCore.Dapper;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.Const;
using SCM.WMS7.Service.PrintDataEnitty;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Maintain;
using SCM.WMS7.DTO.InventoryManage;
using SCM.Contract.WMS7.Setting.FtpSettingInfo;
using SCM.WMS7.DTO.ConsumableManage;
using SCM.WMS7.DTO.Report;
using static Google.Protobuf.Reflection.SourceCodeInfo.Types;
using Newtonsoft.Json.Serialization;
using System.Numerics;
using Quantum.FrameWorkCore.Domain;
using SCM.Contract.WMS7.IService.VasTasks.DapperData;
using SCM.Contract.WebWork.PrintWork;
using SCM.Contract.Const;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 检测combo类型分配状态();
        /// </summary>
        /// <param name="detail">主出库单明细</param>
        /// <param name="nowDetailViewData">当前分配明细</param>
        /// <param name="BomDetails">bom细节</param>
        /// <param name="LpnBomDatas">bom库存</param>
        /// <param name="nowMethodDetails">当前出库单明细</param>
        /// <param name="nowMainAllocateDetail">当前主品的分配明细</param>
        /// <param name="stockupDatas">备货明细</param>
        /// <param name="nowAllocateQty">此次计算出库单明细的可分配的总数量</param>
        public void CheckMathCaseAllocate(shipping_order_detail detail, v_shipping_detail_list nowDetailViewData, List<bom_detail> BomDetails, List<lpn_bom> LpnBomDatas, List<shipping_order_detail> nowMethodDetails, shipping_pick_detail nowMainAllocateDetail, List<shipping_stockup_detail> stockupDatas, ref decimal nowAllocateQty)
        {
            //既然存在combo，这个Combo必然由主品Sku构成
            var mainBomPlanType = BomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y");
            // A combo with no main component row in its BOM cannot be allocated, so the whole
            // allocation stops with a business exception.
            if (!mainBomPlanType)
            {
                throw new BusinessException(detail.BOM_SKU + C.R("BOM_NOT_MAIN_CONPONENT"));
            }
            //校验是否本次分配的是主品sku
            var checkmanySec = BomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == detail.SKU_ID);
            // First throws if the BOM has no row for this SKU. BOM_QTY is the number of units of
            // this SKU in one set, and it converts between sets and units below.
            var nowcollectbomqty = BomDetails.First(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID).BOM_QTY;
            // True only when this line is the main component. Only the main component chooses
            // pallets; other components follow the main line's allocation.
            if (checkmanySec)
            {
                //对需要的Lpnbom进行筛选
                var needLpnBomQuery = LpnBomDatas.Where(w =>
                {
                    // Keeps pallets of this BOM with at least one whole unallocated set. For
                    // example, COMPLETE 3.5 and ALLOCATED 1 floor to 2, so the pallet stays. A
                    // null difference counts as 0 and drops the pallet.
                    if (w.BOM_ID == detail.BOM_SKU &&
                    Math.Floor((w.COMPLETE_SET_QTY - w.ALLOCATED_SET_QTY) ?? 0) > 0)
                    {
                        return true;
                    }
                    return false;
                });
                //如何当前明细明确绑定了LPN,则出随当前的LPN
                if (!CommonMethod.CheckIsNull(nowDetailViewData.LPN_ID))
                {
                    // A line already bound to an LPN may only draw from that pallet.
                    needLpnBomQuery = needLpnBomQuery.Where(w => w.LPN_ID == nowDetailViewData.LPN_ID).ToList();
                }
                //Lpn绑定信息
                var lpndis = needLpnBomQuery.Select(s => s.LPN_ID).Where(w => !CommonMethod.CheckIsNull(w))
                    .Distinct().ToList();

                // Only stock-up rows in status 10 or 20 are counted as outstanding.
                List<int> stockupStatus = new List<int>()
                {
                    10,
                    20,
                };
                // For each pallet, the outstanding stock-up is STOCKUP_QTY minus PICKED_QTY. It is
                // added back to the pallet's available sets in the next step.
                Dictionary<string, decimal> nowStockupQtyDic = stockupDatas
                .Where(w => lpndis.Contains(w.LPN_ID) && stockupStatus.Contains(w.STOCKUP_STATUS_SC))
                .GroupBy(g => g.LPN_ID).ToDictionary(k => k.Key, v => v.Sum(s => (s.STOCKUP_QTY ?? 0) - (s.PICKED_QTY ?? 0)));

                //找出当前可分配数量
                Dictionary<lpn_bom, decimal> needLpnBomDatass = needLpnBomQuery
                    .Where(w => (Math.Floor((w.COMPLETE_SET_QTY ?? 0) - (w.ALLOCATED_SET_QTY ?? 0) - (w.STOCKUP_SET_QTY ?? 0)) + (nowStockupQtyDic.ContainsKey(w.LPN_ID) ? nowStockupQtyDic[w.LPN_ID] : 0)) > 0)
                    .ToDictionary(k => k, v => Math.Floor((v.COMPLETE_SET_QTY ?? 0) - (v.ALLOCATED_SET_QTY ?? 0) - (v.STOCKUP_SET_QTY ?? 0)) + (nowStockupQtyDic.ContainsKey(v.LPN_ID) ? nowStockupQtyDic[v.LPN_ID] : 0));

                //获取当前最大可分配的套数
                var canAllocateCaseCount = needLpnBomDatass.Values.Sum();
                var needLpnBomQueryList = new List<lpn_bom>(needLpnBomQuery);

                var ToLpnBom = new List<lpn_bom>();

                // A subset is chosen only when the request is below the total available. The
                // values returned by CombinationSumMinLength are then mapped back to pallets.
                if (nowAllocateQty < canAllocateCaseCount)
                {
                    var nAlloRule = CommonMethod.CombinationSumMinLength(needLpnBomDatass.Values.ToArray(), nowAllocateQty);
                    foreach (var item in nAlloRule)
                    {
                        // Pallets are matched back by their available value, taking the first
                        // pallet not yet chosen with that value.
                        var needAlloDetail = needLpnBomDatass.First(w => w.Value == item && !ToLpnBom.Contains(w.Key)).Key;
                        ToLpnBom.Add(needAlloDetail);
                        needLpnBomQueryList.Remove(needAlloDetail);
                    }
                }

                // When a subset was chosen, only those pallets remain and the set count is
                // recomputed over them. Otherwise all filtered pallets stay.
                if (ToLpnBom.Any())
                {
                    needLpnBomQuery = ToLpnBom;

                    //获取当前最大可分配的套数
                    canAllocateCaseCount = needLpnBomQuery.Sum(s => Math.Floor((s.COMPLETE_SET_QTY ?? 0) - (s.ALLOCATED_SET_QTY ?? 0) - (s.STOCKUP_SET_QTY ?? 0)) + (nowStockupQtyDic.ContainsKey(s.LPN_ID) ? nowStockupQtyDic[s.LPN_ID] : 0));
                }
                // Writes the chosen pallets back onto the view row as distinct comma-separated LPN
                // ids, so the caller's allocation is limited to them.
                nowDetailViewData.LPN_ID = string.Join(",", needLpnBomQuery.Select(s => s.LPN_ID).Where(w => !CommonMethod.CheckIsNull(w)).Distinct().ToArray());
                // Converts sets to units and caps the request. With 4 sets and BOM_QTY 2 the limit
                // is 8 units: a request of 10 becomes 8, and a request of 6 stays 6.
                nowAllocateQty = nowAllocateQty >= (canAllocateCaseCount * (nowcollectbomqty)) ? (canAllocateCaseCount * (nowcollectbomqty)) : nowAllocateQty;
                // Zero here means no pallet has usable set stock.
                if (nowAllocateQty == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_ALLOCATE_MATCHING_INFORMATION"));
                }
            }
            else
            {
                //不是通过主品Sku唯一
                var mainplanBomDetail = BomDetails.First(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y");
                // First throws if the shipping details passed in lack the main component line for
                // this BOM.
                var reqBomSkuDatas = nowMethodDetails.First(w => w.BOM_SKU == detail.BOM_SKU && w.SKU_ID == mainplanBomDetail.COMPONENT_SKU_ID);
                // Counts the sets the main line has already consumed. For example, 6 allocated
                // units with BOM_QTY 2 gives 3 sets.
                decimal totalQty = CommonMethod.GetDecPlus(reqBomSkuDatas.ALLOCATED_QTY, reqBomSkuDatas.PICKED_QTY, reqBomSkuDatas.SHIPPED_QTY) / mainplanBomDetail.BOM_QTY;
                // Counts the sets this component line has already consumed, in the same way.
                decimal nowMethodActQty = CommonMethod.GetDecPlus(detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY) / nowcollectbomqty;
                //剩余的可分配数量=可执行分配数量-已分配数量
                var compareNowParamQty = (totalQty - nowMethodActQty) * nowcollectbomqty;

                //找到了bom父物料分配未完成,则取较小值,否则独立存在才可以执行分配
                nowAllocateQty = totalQty > 0 && nowAllocateQty > (compareNowParamQty) ? (compareNowParamQty) : nowAllocateQty;
                // Worked example: the main line has 3 sets, this line has 1, and BOM_QTY is 4, so
                // at most (3 − 1) × 4 = 8 units remain. When totalQty is 0 the request passes
                // unchanged. The request can only reach zero here if it was zero on entry.
                if (nowAllocateQty == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_ALLOCATE_MATCHING_INFORMATION"));
                }
                //赋值信息
                nowDetailViewData.ALLOCATE_RULE_ID = reqBomSkuDatas.ALLOCATE_RULE_ID;
                // The component is allocated under the same allocation and rotation rules as the
                // main line.
                nowDetailViewData.ROTATION_RULE_ID = reqBomSkuDatas.ROTATION_RULE_ID;
                //Lpn托盘方式带下去
                nowDetailViewData.LPN_ID = nowMainAllocateDetail.LPN_ID;
                // Case and location come from the main allocation detail, so nowMainAllocateDetail
                // must not be null on this branch.
                nowDetailViewData.CASE_ID = nowMainAllocateDetail.CASE_ID;
                nowDetailViewData.LOC = nowMainAllocateDetail.LOC;
            }
        }
        /// <summary>
        /// 套料锁库 -装车绑定
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="bomDetails"></param>
        /// <param name="IsForward"></param>
        public void UpdateAllocateBomInfo(shipping_order_detail detail, List<bom_detail> bomDetails, bool IsForward, List<shipping_pick_detail> nowAllcoateDetails, CrudRepositoryBase repo)
        {
            // Lines that are not part of a combo leave set counts untouched.
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }
            var checkmanySec = bomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == detail.SKU_ID);
            // Only main component lines change set counts; other components share the sets counted
            // for the main line.
            if (!checkmanySec)
            {
                return;
            }
            var nowBomQty = bomDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID).BOM_QTY;
            // Sums allocated units per LPN across the given pick details. Details without an LPN
            // are ignored.
            var LpnQtyDic = nowAllcoateDetails
                .Where(w => !CommonMethod.CheckIsNull(w.LPN_ID))
                .GroupBy(g => g.LPN_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.ALLOCATED_QTY));
            List<string> lpnIds = LpnQtyDic.Keys.ToList();

            // Blocks on the async query. Every row returned has an LPN that is a key in LpnQtyDic,
            // so the lookup below finds it.
            var lpnDatas = repo.GetByQueryAsync<lpn_bom>(q => lpnIds.Contains(q.LPN_ID) && q.BOM_ID == detail.BOM_SKU).Result;
            foreach (var data in lpnDatas)
            {
                // Converts units to sets, for example 6 units with BOM_QTY 2 gives 3 sets.
                var count = LpnQtyDic[data.LPN_ID] / nowBomQty;
                // When IsForward is false the sets are added; when it is true they are subtracted.
                if (!IsForward)
                {
                    data.ALLOCATED_SET_QTY = data.ALLOCATED_SET_QTY + count;
                }
                else
                {
                    data.ALLOCATED_SET_QTY = data.ALLOCATED_SET_QTY - count;
                    // Keeps the count from going below zero. A null count stays null, because null
                    // minus a number is null and ?? 0 turns that into 0, which is not below zero.
                    if ((data.ALLOCATED_SET_QTY ?? 0) < 0)
                    {
                        data.ALLOCATED_SET_QTY = 0;
                    }
                }
            }
        }
    }
}
