/*
 * Splits a scanned stock-up pick for one SKU across the open stock-up lines of one or more
 * outbound orders, and records the quantity and pick UDF values for each part. Init must run
 * first: it sets the scans, the tracked line, the owner and the SKU. The first GetProcessData call
 * then builds the split once: it queries the open lines, sorts them by order sequence and
 * location, loads the matching inventory into AssignInv, and hands out scanned quantities. Later
 * GetProcessData calls and the GetExtra* hooks read that cached split and the UDF list filled
 * alongside it. StockupResult checks the database again to report whether the location or SKU
 * still has open lines.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO.Outbound
{
    /// <summary>
    /// 备货单模式 生成备货单的处理单据
    /// </summary>
    public partial class BRINEZOGenerateShippingStockupDetail : IGenerateShippingStockupDetailByOrder, IShippingStockupDetailExtra
    {
        /// <summary>
        /// Cached split, built by the first GetProcessData call and reused afterwards; keys are
        /// per-scan copies of stock-up lines.
        /// </summary>
        private Dictionary<shipping_stockup_detail, decimal> processData;
        private CrudRepositoryBase repo;
        /// <summary>
        /// A stock-up line counts as open only in these two statuses; completed lines are never
        /// queried.
        /// </summary>
        private int[] uncompletedStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

        private CacheShippingOrderRelatedData shippingRelatedData;
        private List<StockupParamDTO> scanDatas;
        private StockupParamDTO trackData;
        /// <summary>
        /// Quantity still to assign. It starts as the sum of scanned quantities, is reduced line by
        /// line in CalcProcessData, and any remainder goes to the last entry.
        /// </summary>
        private decimal pickQty;
        private CacheOwnerInfo ownerInfo;

        private string skuId;
        private string ownerId;
        private DTO_LOGIN_USER_INFO loginUser;

        private stockup_rule stockupRule;
        private IWmsWorkContext unity;
        private List<stockup_rule_detail> stockupRuleDetails;
        private AssignInvDefault assignInv;

        /// <summary>
        /// 备货单中的udf值
        /// </summary>
        private List<Tuple<shipping_stockup_detail, UDFSettingDTO>> udfDatas;

        /// <summary>
        /// The login user is read once here, so each instance is tied to the session that created
        /// it.
        /// </summary>
        public BRINEZOGenerateShippingStockupDetail(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo ownerInfo)
        {
            this.unity = unity;
            this.ownerInfo = ownerInfo;
            this.repo = repo;
            loginUser = UserContext.GetLoginUser();
            udfDatas = new List<Tuple<shipping_stockup_detail, UDFSettingDTO>>();
        }

        public void Init(CacheShippingOrderRelatedData shippingRelatedData, List<StockupParamDTO> scanDatas, StockupParamDTO trackData)
        {
            this.scanDatas = scanDatas;
            // Null scanned quantities count as 0. A total of 0 makes GenerateProcessData derive
            // the quantity from inventory and open stock-up instead.
            pickQty = scanDatas.Sum(s => s.PICKED_QTY ?? 0);
            this.trackData = trackData;
            this.shippingRelatedData = shippingRelatedData;
            // The owner comes from the first order; First throws if VOrders is empty, so Init
            // needs at least one order.
            ownerId = shippingRelatedData.VOrders.First().OWNER_ID;
            skuId = trackData.SKU_ID;

            // A SKU-level rule wins over the owner's rule; the owner's rule is used when the SKU
            // has no rule or its rule has no id.
            string stockupRuleId = ownerInfo.GetSkuRule(ownerId, skuId)?.STOCKUP_RULE_ID ?? ownerInfo.GetOwner(ownerId, false)?.STOCKUP_RULE_ID;
            stockupRule = repo.Get<stockup_rule>(q => q.STOCKUP_RULE_ID == stockupRuleId);
            stockupRuleDetails = repo.GetByQuery<stockup_rule_detail>(q => q.STOCKUP_RULE_ID == stockupRuleId);
        }

        /// <summary>
        /// Only stock-up lines whose LOC equals the literal "BH" get an extra inventory condition,
        /// pinned to the first scan's location; all other lines get null.
        /// </summary>
        public InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            if (stockup.Key.LOC == "BH")
            {
                InvKeyDTO invKey = new InvKeyDTO();
                invKey.LOC = scanDatas.First().LOC;
                return invKey;
            }

            return null;
        }

        /// <summary>
        /// Returns the UDF values recorded in CalcProcessData for this exact split entry, so the
        /// key must come from GetProcessData's output.
        /// </summary>
        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            if (udfDatas != null && udfDatas.Any())
            {
                return udfDatas.Where(w => w.Item1 == stockup.Key).FirstOrDefault()?.Item2;
            }

            return null;
        }

        /// <summary>
        /// Null until GetProcessData first runs, because SetInvDatas creates it.
        /// </summary>
        public IAssignInv AssignInv => assignInv;

        /// <summary>
        /// Adds no extra step for pick details.
        /// </summary>
        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {

        }

        /// <summary>
        /// 生成处理数据
        /// </summary>
        /// <returns></returns>
        private Dictionary<shipping_stockup_detail, decimal> GenerateProcessData()
        {
            // With no orders there is nothing to split, so the inventory and checks are skipped
            // and AssignInv stays unset.
            if (shippingRelatedData.VOrders == null || !shippingRelatedData.VOrders.Any())
            {
                return new Dictionary<shipping_stockup_detail, decimal>();
            }

            // Order matters: inventory must be loaded before GetInvQty, and the empty check must
            // come before Sum/Min so the error names the orders.
            var stockups = SortByOrderAndLoc(SearchShippingDetailStockUp());
            SetInvDatas(stockups);
            CheckHasStockups(stockups);

            // When no quantity was scanned, take the smaller of available inventory and open
            // stock-up. Example: 8 available against lines of 5 and 4 open gives pickQty 8; 0
            // available throws.
            if (pickQty == 0 && stockups.Count > 0)
            {
                pickQty = Math.Min(GetInvQty(), stockups.Sum(s => s.STOCKUP_QTY.GetValueOrDefault() - s.PICKED_QTY.GetValueOrDefault()));

                CheckInventoryHasQty(pickQty);
            }

            return CalcProcessData(stockups);
        }

        /// <summary>
        /// 出库单列表（按循序排列，如果是波次！！）
        /// </summary>
        public List<string> OrderIds => shippingRelatedData.VOrders.OrderBy(o => o.PRODUCT_LINEID_TICKET_SEQ_NO).Select(s => s.SHIPPING_ORDER_ID).ToList();

        /// <summary>
        /// 根据查询 获取备货明细
        /// </summary>
        /// <returns></returns>
        private List<shipping_stockup_detail> SearchShippingDetailStockUp()
        {
            List<string> orderIds = shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var search = new SearchParameters();
            CommonMethod.GetSqlWhereByModel<StockupParamDTO, shipping_stockup_detail>(search, trackData);

            // Open lines of these orders for this SKU, further narrowed by the field conditions
            // built from trackData.
            return repo
                .GetQueryableByQuery<shipping_stockup_detail>(o => orderIds.Contains(o.SHIPPING_ORDER_ID) && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC) && o.SKU_ID == skuId)
                .Where(search.QueryModel)
                .ToList();
        }

        /// <summary>
        /// The stock-up lines in the order sequence of OrderIds, then by location.
        /// </summary>
        private List<shipping_stockup_detail> SortByOrderAndLoc(List<shipping_stockup_detail> stockups)
        {
            var orderIds = OrderIds;
            // The order list is computed once because OrderIds re-sorts on every access. Lines
            // then follow the order sequence, and within an order they follow location.
            return stockups.OrderBy(s => orderIds.IndexOf(s.SHIPPING_ORDER_ID)).ThenBy(s => s.LOC).ToList();
        }

        /// <summary>
        /// 设置商品库存: the inventory rows that match the stock-up lines (by their own fields, as
        /// the other customers' stock-up pick does), for GetInvQty and the assignment.
        /// </summary>
        private void SetInvDatas(List<shipping_stockup_detail> stockupDatas)
        {
            // A new assigner is created on each call, so inventory from an earlier call is never
            // kept.
            this.assignInv = new AssignInvDefault();

            var skuIds = stockupDatas.Select(s => s.SKU_ID).Distinct().ToList();
            var locs = stockupDatas.Select(s => s.LOC).Distinct().ToList();
            var lpnIds = stockupDatas.Select(s => s.LPN_ID).Distinct().ToList();
            var caseIds = stockupDatas.Select(s => s.CASE_ID).Distinct().ToList();
            // A coarse query: each key field is matched independently, so lines (A, L1) and (B,
            // L2) would also fetch an (A, L2) row. The loop below removes such rows.
            var invData = this.repo.GetQueryableByQuery<vinventory>(a => skuIds.Contains(a.SKU_ID) && locs.Contains(a.LOC)
                && lpnIds.Contains(a.LPN_ID) && caseIds.Contains(a.CASE_ID)).ToList();

            var newInvData = new List<vinventory>();
            foreach (var item in stockupDatas)
            {
                var param = new SearchParameters();
                CommonMethod.GetSqlWhereByModel<shipping_stockup_detail, vinventory>(param, item, notSearchFeilds: new List<string> { "SKU_NAME", "PACK_ID" });
                // Keeps only rows matching every field of this line (name and pack excluded), and
                // skips rows already added by an earlier line, so each row appears once.
                newInvData.AddRange(invData.AsQueryable().Where(param.QueryModel).Where(n => !newInvData.Contains(n)).ToList());
            }
            this.assignInv.SetVinventories(newInvData);
        }

        private decimal GetInvQty()
        {
            // Rows with a null available quantity add nothing; an empty list gives 0.
            return assignInv.GetVinventories().Sum(s => s.AVAILABLE_QTY) ?? 0;
        }

        /// <summary>
        /// One move per scan, keeping LPN and case and changing only the location. It reads
        /// PICKED_QTY as it stands at call time, and CalcProcessData lowers those values.
        /// </summary>
        private List<InvMoveDetailEditDTO> BuildMoveDetail(string toLoc)
        {
            return scanDatas.Select(s => new InvMoveDetailEditDTO()
            {
                OWNER_ID = ownerId,
                SKU_ID = s.SKU_ID,
                LOC = s.LOC,
                LPN_ID = s.LPN_ID,
                CASE_ID = s.CASE_ID,
                TO_LPN_ID = s.LPN_ID,
                TO_CASE_ID = s.CASE_ID,
                TO_LOC = toLoc,
                MOVE_QTY = s.PICKED_QTY
            }).ToList();
        }

        /// <summary>
        /// An empty result is an error that names every order and the SKU, not an empty split.
        /// </summary>
        private void CheckHasStockups(List<shipping_stockup_detail> stockups)
        {
            if (!stockups.Any())
            {
                List<string> error = shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();
                throw new BusinessException($"出库单{String.Join(",", error.ToArray())}货品{skuId}:无可拣货的备货数据");
            }
        }

        /// <summary>
        /// Zero or negative quantity fails with the orders and SKU named.
        /// </summary>
        private void CheckInventoryHasQty(decimal availQty)
        {
            if (availQty <= 0)
            {
                List<string> error = shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();

                throw new BusinessException($"出库单{String.Join(",", error.ToArray())}货品{skuId}:无可用库存");
            }
        }

        private Dictionary<shipping_stockup_detail, decimal> CalcProcessData(List<shipping_stockup_detail> stockups)
        {
            Dictionary<shipping_stockup_detail, decimal> result = new Dictionary<shipping_stockup_detail, decimal>();

            foreach (var stockup in stockups)
            {
                // Open quantity for the line minus what earlier entries already gave to the same
                // order and line, since the same line can appear as several copies.
                var availStockup = stockup.STOCKUP_QTY.GetValueOrDefault() - stockup.PICKED_QTY.GetValueOrDefault() - result.Where(w => w.Key.SHIPPING_ORDER_ID == stockup.SHIPPING_ORDER_ID && w.Key.LINE_ID == stockup.LINE_ID).Sum(s => s.Value);
                if (availStockup <= 0)
                {
                    continue;
                }

                decimal qty = availStockup;
                for (int i = 0; i < scanDatas.Count; i++)
                {
                    var scanData = scanDatas[i];
                    if (scanData.PICKED_QTY < 0)
                    {
                        continue;
                    }

                    // Each scan gets its own copy of the line, so one line can hold several
                    // entries with different quantities and UDFs.
                    shipping_stockup_detail newItem = AutoMapperTool.Map<shipping_stockup_detail, shipping_stockup_detail>(stockup);
                    // A scan with quantity 0 takes whatever is still open on this line.
                    if (scanData.PICKED_QTY == 0)
                    {
                        scanData.PICKED_QTY = qty;
                    }

                    //获取拣货数，保证有效
                    decimal calcQty = Math.Min(qty, scanData.PICKED_QTY ?? 0);

                    // The entry and its UDF tuple share the same copy, which is how GetExtraUdf
                    // finds the values later.
                    result.Add(newItem, calcQty);
                    udfDatas.Add(new Tuple<shipping_stockup_detail, UDFSettingDTO>(newItem, new UDFSettingDTO()
                    {
                        UDF1 = scanData.PICK_UDF?.PICK_UDF1,
                        UDF2 = scanData.PICK_UDF?.PICK_UDF2,
                        UDF3 = scanData.PICK_UDF?.PICK_UDF3,
                        UDF4 = scanData.PICK_UDF?.PICK_UDF4,
                        UDF5 = scanData.PICK_UDF?.PICK_UDF5,
                        UDF6 = scanData.PICK_UDF?.PICK_UDF6,
                        UDF7 = scanData.PICK_UDF?.PICK_UDF7,
                        UDF8 = scanData.PICK_UDF?.PICK_UDF8,
                        UDF9 = scanData.PICK_UDF?.PICK_UDF9,
                        UDF10 = scanData.PICK_UDF?.PICK_UDF10,
                    }));

                    // A used-up scan is set to -1, not left at 0, because 0 would make the check
                    // above treat it as "take all" again.
                    scanData.PICKED_QTY -= calcQty;
                    if (scanData.PICKED_QTY == 0)
                    {
                        //置负数，下次循环跳过
                        scanData.PICKED_QTY = -1;
                    }
                    qty -= calcQty;
                    if (qty == 0)
                    {
                        break;
                    }
                }

                // Subtracts what this line received. Example: scans 3 and 4 (pickQty 7) over lines
                // open 5 and 4 give line one 3+2 and line two 2, and pickQty reaches 0.
                pickQty -= availStockup - qty;
                if (pickQty == 0 || !scanDatas.Any(a => a.PICKED_QTY >= 0))
                {
                    break;
                }
            }

            // Leftover goes to the last entry. Example: inventory-derived pickQty 8, one unscanned
            // scan, a line open 5: the line takes 5, the scans run out, and the last entry becomes
            // 8.
            if (pickQty > 0)
            {
                result[result.Last().Key] += pickQty;
            }

            return result;
        }

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData(string shippingOrderId)
        {
            // Built once per instance because the split consumes scan quantities and pickQty;
            // rebuilding would start from modified values.
            if (processData == null)
            {
                processData = GenerateProcessData();
            }

            // Only entries of the requested order are returned, in the split's order.
            return processData.Where(w => w.Key.SHIPPING_ORDER_ID == shippingOrderId).Select(s => new RepeatKeyValuePair<shipping_stockup_detail, decimal>(s.Key, s.Value)).ToList();
        }

        /// <summary>
        /// Queries open lines for all SKUs of the orders at call time, so the result reflects
        /// whatever has been saved by then.
        /// </summary>
        public StockupPickResultDTO StockupResult()
        {
            StockupPickResultDTO result = new StockupPickResultDTO();
            List<string> orderIds = shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();
            List<shipping_stockup_detail> allStockups = repo
                .GetQueryableByQuery<shipping_stockup_detail>(o => orderIds.Contains(o.SHIPPING_ORDER_ID) && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC))
                .ToList();

            if (allStockups.Any())
            {
                // The location is complete when no open line remains there; the SKU is tested only
                // if the location still has work.
                if (!allStockups.Any(a => a.LOC == trackData.LOC))
                {
                    result.LOC_PICK_COMPLETE = true;
                }
                else if (!allStockups.Any(a => a.LOC == trackData.LOC && a.SKU_ID == trackData.SKU_ID))
                {
                    result.SKU_PICK_COMPLETE = true;
                }
            }
            else
            {
                // With no open lines at all, both the location and the SKU are complete.
                result.LOC_PICK_COMPLETE = true;
                result.SKU_PICK_COMPLETE = true;
            }

            return result;
        }

        /// <summary>
        /// Supplies no extra pack detail for any entry.
        /// </summary>
        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }
    }
}
