/*
 * Turns scanned stock-up lines into pick quantities for the cached shipping orders and prepares
 * the inventory rows the assignment step works on. GetProcessData builds its result once through
 * GenerateProcessData, which returns empty when no orders are cached. Otherwise it queries
 * unfinished stock-up rows for the orders and scanned line ids and throws a BusinessException when
 * none exist. CalcProcessData then splits the scanned quantities over those rows, and SetInvDatas
 * loads matching inventory into the provider exposed by AssignInv. Init must supply the cache and
 * the scans before GetProcessData.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR.StockupPick
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.DTO.Api;
    using static SCM.WMS7.DTO.AutoMapper;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
    using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
    using SCM.WMS7.Service.Inv;

    /// <summary>
    /// 【出库】出库单备货按库存批次属性备出
    /// </summary>
    public partial class QUALADORGenerateShippingStockupDetail : IGenerateShippingStockupDetail, IShippingStockupDetailExtra
    {
        /// <summary>
        /// Holds the generated result. It is null until the first GetProcessData call, and later
        /// calls reuse it without querying again.
        /// </summary>
        private Dictionary<shipping_stockup_detail, decimal> processData = null;
        private CrudRepositoryBase repo = null;
        private CacheShippingOrderRelatedData shippingRelatedData = null;
        /// <summary>
        /// CalcProcessData consumes these scans in place: each scan's PICKED_QTY is reduced as it
        /// is allocated and set to -1 once used up, so the list given to Init is changed.
        /// </summary>
        private List<StockupParamDTO> scanDatas = null;
        private CacheOwnerInfo ownerInfo = null;
        private CacheRuleInfo cacheRuleInfo = null;
        private DTO_LOGIN_USER_INFO loginUser;
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public QUALADORGenerateShippingStockupDetail(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
        private DefaultAssignInvProvide assignInv;
        /// <summary>
        /// Links each cloned stock-up key from CalcProcessData to the UDF data of the scan that
        /// produced it; GetExtraUdf reads these pairs.
        /// </summary>
        private List<Tuple<shipping_stockup_detail, UDFSettingDTO>> udfDatas = null;
        /// <summary>
        /// Only stock-up rows in New or PartStockup status are searched.
        /// </summary>
        private int[] uncompletedStatus = new[] { SCM.WMS7.DTO.Enum.OrderStockupStatus.New, SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup };//未结束

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingRelatedData"></param>
        /// <param name="scanDatas"></param>
        public void Init(CacheShippingOrderRelatedData shippingRelatedData, List<StockupParamDTO> scanDatas)
        {
            this.scanDatas = scanDatas;
            this.shippingRelatedData = shippingRelatedData;
        }

        /// <summary>
        /// 获取扩展条件
        /// </summary>
        /// <param name="stockup">一个备货数据</param>
        /// <returns>仓位库存查询参数</returns>
        public InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            var lotAttrs = new LotAttributeDTO();
            // Extend takes the lot attributes from the stock-up row, so inventory is looked up by
            // that row's case, location, LPN and lot.
            lotAttrs.Extend(stockup.Key);

            return new InvKeyDTO()
            {
                CASE_ID = stockup.Key.CASE_ID,
                LOC = stockup.Key.LOC,
                LPN_ID = stockup.Key.LPN_ID,
                LOT_ATTRS = lotAttrs
            };
        }

        /// <summary>
        /// 获取扩展Udf
        /// </summary>
        /// <param name="stockup">备货数据</param>
        /// <returns>扩展UDF</returns>
        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            if (this.udfDatas != null && this.udfDatas.Any())
            {
                // Matching uses == against the stored keys, which are the cloned dictionary keys
                // that GetProcessData hands out. A key with no entry yields null.
                var findUdf = this.udfDatas.Where(w => w.Item1 == stockup.Key)?.FirstOrDefault();
                return findUdf?.Item2;
            }

            return null;
        }

        /// <summary>
        /// 获取分配方法
        /// </summary>
        public IAssignInv AssignInv
        {
            get { return assignInv; }
        }

        /// <summary>
        /// 获取扩展方法
        /// </summary>
        /// <param name="pickDetails"></param>
        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {
        }

        private Dictionary<shipping_stockup_detail, decimal> GenerateProcessData()
        {
            // 如果出库单为空，直接返回空
            if (this.shippingRelatedData.VOrders == null || !this.shippingRelatedData.VOrders.Any())
            {
                // With no orders nothing is searched and SetInvDatas is not reached, so assignInv
                // stays null and AssignInv returns null.
                return new Dictionary<shipping_stockup_detail, decimal>();
            }

           var stockups = SearchShippingDetailStockUp();
           CheckHasStockups(stockups);

            var process = CalcProcessData(stockups);
            this.SetInvDatas(process.Keys.ToList());
            return process;
        }

        /// <summary>
        /// 设置商品库存
        /// </summary>
        /// <param name="stockupDatas">备货数据</param>
        private void SetInvDatas(List<shipping_stockup_detail> stockupDatas)
        {
            // A new provider replaces any earlier one, so AssignInv exposes inventory from the
            // latest call only.
            this.assignInv = new DefaultAssignInvProvide();

            var skuIds = stockupDatas.Select(s => s.SKU_ID).Distinct().ToList();
            var locs = stockupDatas.Select(s => s.LOC).Distinct().ToList();
            var lpnIds = stockupDatas.Select(s => s.LPN_ID).Distinct().ToList();
            var caseIds = stockupDatas.Select(s => s.CASE_ID).Distinct().ToList();

            // The four distinct lists are filtered independently, so this query returns a
            // superset. It can include an inventory row whose SKU, location, LPN and case each
            // appear in some stock-up row, even if no single row has that combination. The loop
            // below narrows the result per row.
            var invData = this.repo.GetQueryableByQuery<vinventory>(a => skuIds.Contains(a.SKU_ID) && locs.Contains(a.LOC)
            && lpnIds.Contains(a.LPN_ID) && caseIds.Contains(a.CASE_ID)).ToList();

            var newInvData = new List<vinventory>();
            foreach (var item in stockupDatas)
            {
                var param = new SearchParameters();
                // Builds a query filter from the stock-up row, leaving out SKU_NAME and PACK_ID,
                // and applies it in memory to the prefetched inventory.
                CommonMethod.GetSqlWhereByModel<shipping_stockup_detail, vinventory>(param, item, notSearchFeilds: new List<string> { "SKU_NAME", "PACK_ID" });
                var newInv = invData.AsQueryable().Where(param.QueryModel).ToList();

                if (newInv != null && newInv.Any())
                {
                    newInvData.AddRange(newInv);
                }
            }

            this.assignInv.SetVinventories(newInvData);
        }

        /// <summary>
        /// 获取处理的出库单
        /// </summary>
        public List<string> OrderIds
        {
            get
            {
                // Orders are sorted by PRODUCT_LINEID_TICKET_SEQ_NO, so the ids come back in that
                // sequence.
                return this.shippingRelatedData.VOrders.OrderBy(o => o.PRODUCT_LINEID_TICKET_SEQ_NO).Select(s => s.SHIPPING_ORDER_ID).ToList();
            }
        }

        /// <summary>
        /// 查询可使用的出库备货数据
        /// </summary>
        /// <returns>备货数据</returns>
        private List<shipping_stockup_detail> SearchShippingDetailStockUp()
        {
            // Line ids are collected across all scans regardless of order, so the query can return
            // a line of one order that was scanned only for another order. CalcProcessData skips
            // those rows by checking order and line together.
            var lineIds = this.scanDatas.Select(w => w.LINE_ID).Distinct().ToList();
           return this.repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
                    this.OrderIds.Contains(o.SHIPPING_ORDER_ID)
                    && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                    && lineIds.Contains(o.LINE_ID)).ToList();
        }

        /// <summary>
        /// 检查是否有备货数据
        /// </summary>
        /// <param name="stockups">备货数据</param>
        private void CheckHasStockups(List<shipping_stockup_detail> stockups)
        {
            if (!stockups.Any())
            {
                var orderNoInfo = this.shippingRelatedData.VOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();
                throw new BusinessException("出库单" + String.Join(",", orderNoInfo.ToArray()) + ",无可拣货的备货数据");
            }
        }

        /// <summary>
        /// 计算处理数据
        /// </summary>
        /// <param name="stockups">备货数据</param>
        /// <returns>处理数据</returns>
        private Dictionary<shipping_stockup_detail, decimal> CalcProcessData(List<shipping_stockup_detail> stockups)
        {
            var process = new Dictionary<shipping_stockup_detail, decimal>();
            foreach (var sitem in stockups)
            {
                // 如果扫描数据中有这个出库单和行号的数据
                if (this.scanDatas.Any(a => a.SHIPPING_ORDER_ID == sitem.SHIPPING_ORDER_ID && a.LINE_ID == sitem.LINE_ID))
                {
                    // The amount left on this row is the stock-up quantity, minus what was already
                    // picked, minus what earlier rows of the same order and line received in this
                    // pass. Example: STOCKUP_QTY 10 and PICKED_QTY 2 with no earlier entries gives
                    // 8. Scans of 5 and 0 then produce entries of 5 and 3, with the zero scan
                    // taking the remaining 3, and both scans end at -1.
                    var stockLeftQty = sitem.STOCKUP_QTY.GetValueOrDefault() - sitem.PICKED_QTY.GetValueOrDefault() - process.Where(w => w.Key.SHIPPING_ORDER_ID == sitem.SHIPPING_ORDER_ID && w.Key.LINE_ID == sitem.LINE_ID).Sum(s => s.Value);
                    var waitProcessQty = stockLeftQty;
                    // Rows with nothing left, or with a negative remainder, get no entry.
                    if (stockLeftQty > 0)
                    {
                        var kk = this.scanDatas.Where(w => w.SHIPPING_ORDER_ID == sitem.SHIPPING_ORDER_ID && w.LINE_ID == sitem.LINE_ID && w.PICKED_QTY >= 0).ToList();
                        foreach (var kkitem in kk)
                        {
                            // Each scan gets its own clone of the row as its key, so one stock-up
                            // row can appear several times in the result, once for each scan that
                            // takes part of it.
                            var key = AutoMapperTool.Map<shipping_stockup_detail, shipping_stockup_detail>(sitem);
                            if (kkitem.PICKED_QTY < 0)
                            {
                            }
                            else
                            {
                                if (kkitem.PICKED_QTY == 0)
                                {
                                    // A scan quantity of 0 is replaced by the row's remaining
                                    // quantity, so that scan takes everything left.
                                    kkitem.PICKED_QTY = waitProcessQty;
                                }

                                var processValue = Math.Min(waitProcessQty, (decimal)kkitem.PICKED_QTY);
                                process.Add(key, processValue);

                                this.udfDatas.Add(new Tuple<shipping_stockup_detail, UDFSettingDTO>(key, kkitem.UDF_DATA));
                                kkitem.PICKED_QTY -= processValue;
                                if (kkitem.PICKED_QTY == 0)
                                {
                                    // A used-up scan is set to -1 so that the filter above
                                    // excludes it for later rows of the same order and line.
                                    kkitem.PICKED_QTY = -1;
                                }

                                waitProcessQty -= processValue;
                                if (waitProcessQty == 0)
                                {
                                    break;
                                }
                            }
                        }

                        if (kk.Any(a => a.PICKED_QTY > 0))
                        {
                            // When any scan still holds quantity, the sum of PICKED_QTY over all
                            // scans in kk is added to the value of the entry added last. The scans
                            // themselves are not reduced here.
                            process[process.Last().Key] = process[process.Last().Key] + (decimal)kk.Sum(s => s.PICKED_QTY);
                        }
                    }
                }
            }

            return process;
        }

        /// <summary>
        /// 获取数据处理集合
        /// </summary>
        /// <returns>数据处理集合</returns>
        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData()
        {
            if (this.processData == null)
            {
                this.processData = this.GenerateProcessData();
            }

            // Each call returns a new list of pairs built from the cached dictionary's keys and
            // values.
            return this.processData.Select(s => new RepeatKeyValuePair<shipping_stockup_detail, decimal>(s.Key, s.Value)).ToList();
        }

        /// <summary>
        /// 获取额外拣货单包装描述
        /// </summary>
        /// <param name="stockup">当前备货数据</param>
        /// <returns>包装描述</returns>
        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // Always returns null, so no extra pack detail is supplied.
            return null;
        }
    }
}
