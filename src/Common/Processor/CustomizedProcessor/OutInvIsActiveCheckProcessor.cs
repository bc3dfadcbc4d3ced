/*
 * Rates outbound order details against shelf-life rules. Details not yet rated Normal or Warning
 * are grouped by SKU, and only SKUs whose owner rule has IS_SHELF_LIFE "Y" are checked. Each
 * lot/location/LPN/case group looks up its matching inventory rows. It is marked Warning (30) when
 * any row has fewer days left than SHELF_LIFE_OT_DAYS, and Normal (20) otherwise. Inventory
 * results are cached by owner+SKU and then by full key for the life of the instance.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    /// <summary>
    ///  出库库存有效性检查
    /// </summary>
    public class OutInvIsActiveCheckProcessor : OutboundCustomizedFlowAbstratorProcessor
    {
        /// <summary>
        /// Outer key is "|owner|sku|", inner key is the full inventory key; both are filled lazily
        /// and never cleared.
        /// </summary>
        Dictionary<string, Dictionary<string, List<vinventory>>> invKeys;
        public OutInvIsActiveCheckProcessor(IWmsWorkContext unity) : base(unity)
        {
            this.invKeys = new Dictionary<string, Dictionary<string, List<vinventory>>>();
        }

        protected override void Processor()
        {
            // Details already at 20 or 30 are skipped, so each run only rates what is still open.
            var completedWarningStatus = new[] { WarningStatus.Normal.Ordinal(), WarningStatus.Warining.Ordinal() };

            /*已经计算过的不在做处理*/
            var nonCalculatedDetails = AllDetails.Where(n => !completedWarningStatus.Contains(n.WARNING_STATUS)).GroupBy(s => s.SKU_ID);
            /*子查询太多会出现超时情景*/
            var skus = this.AllSkus;
            var skuRules = AllSkuRules;

            var now = DateTime.Now;

            foreach (var ds in nonCalculatedDetails) /*出库单明细按照SKU_ID分组*/
            {
                string skuId = ds.Key;

                // SKUs without a rule for this order's owner, or with shelf life not "Y", are left
                // untouched.
                var skuRule = skuRules.FirstOrDefault(f => f.OWNER_ID == this.Order.OWNER_ID && f.SKU_ID == skuId);
                if (skuRule != null && !string.IsNullOrEmpty(skuRule.IS_SHELF_LIFE) && skuRule.IS_SHELF_LIFE.Equals("Y"))
                {
                    var outActiveDays = skuRule.SHELF_LIFE_OT_DAYS;

                    /*出库单明细按照SKU_ID分组之后再按照LOT LOC LPNID CASEID分组*/
                    foreach (var d in ds.GroupBy(n => new InvKey
                    {
                        LPN_ID = n.LPN_ID.GetRealString(),
                        CASE_ID = n.CASE_ID.GetRealString(),
                        LOC = n.LOC,
                        LOT = n.LOT
                    }))
                    {
                        /*获取1条明细*/
                        var detail = d.First();
                        string keyA = string.Format("|{0}|{1}|", detail.OWNER_ID, detail.SKU_ID);

                        if (!this.invKeys.ContainsKey(keyA))
                        {
                            this.invKeys.Add(keyA, new Dictionary<string, List<vinventory>>());
                        }

                        // Besides the group key, the key uses vendor, receipt, receipt line and
                        // property from the group's first detail.
                        string keyB = string.Format("|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
                            d.Key.LOT,
                            d.Key.LOC,
                            d.Key.LPN_ID,
                            d.Key.CASE_ID,
                            detail.VENDOR_ID,
                            detail.RECEIPT_ID,
                            detail.RECEIPT_LINE_ID,
                            detail.SKU_PROPERTY);

                        var data = this.invKeys[keyA];
                        List<vinventory> vinvs = null;
                        if (!data.ContainsKey(keyB))
                        {
                            var sps = new SearchParameters();
                            // At most 9999 inventory rows are read for one key.
                            sps.PageInfo.PageSize = 9999;
                            /*自动生成SearchParameters查询参数Where语句*/
                            CommonMethod.GetSqlWhereByModel<shipping_order_detail, vinventory>(sps, detail, "", false);
                            sps.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.Equal, (object)0)); /*AVAILABLE_QTY = 0*/
                            // The PACK_ID condition is dropped so the pack does not restrict the
                            // match.
                            if (sps.QueryModel.Items.FirstOrDefault(f => f.Field == "PACK_ID") != null)
                            {
                                sps.QueryModel.Items.Remove(sps.QueryModel.Items.FirstOrDefault(f => f.Field == "PACK_ID"));
                            }

                            vinvs = Repo.GetByPage<vinventory>(sps).ToList();
                            data.Add(keyB, vinvs);
                        }
                        else
                        {
                            vinvs = data[keyB];
                        }

                        // When no inventory matches, the group keeps its status and is
                        // reconsidered on a later run.
                        if (vinvs != null && vinvs.Count > 0)
                        {
                            bool isWarning = false;
                            /*产品有效期大于失效天数则需要警告、则整个明细预警状态=警告*/
                            foreach (vinventory v in vinvs)
                            {
                                // Expiry date wins over production date; a row with neither never
                                // causes a warning.
                                if (v.EXPIRE_DATE != null && v.EXPIRE_DATE.Value != System.DateTime.MinValue)
                                {
                                    // Days are rounded to an integer; an expiry 10.6 days away
                                    // gives 11, which warns when SHELF_LIFE_OT_DAYS is 15.
                                    decimal diffDays = Convert.ToInt32(v.EXPIRE_DATE.Value.Subtract(now).TotalDays);
                                    if (diffDays < outActiveDays)
                                    {
                                        isWarning = true;
                                        break;
                                    }
                                }
                                else if (v.PRODUCE_DATE != null && v.PRODUCE_DATE.Value != System.DateTime.MinValue)
                                {
                                    // Remaining life is production date plus SHELF_LIFE_DAYS, with
                                    // null treated as 0; made 100 days ago with 365 days of life
                                    // leaves 265.
                                    decimal diffDays = Convert.ToInt32(v.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skuRule.SHELF_LIFE_DAYS ?? 0)).Subtract(now).TotalDays);

                                    if (diffDays < outActiveDays)
                                    {
                                        isWarning = true;
                                        break;
                                    }
                                }
                            }

                            foreach (shipping_order_detail sd in d)
                            {
                                // One warning row rates every detail in the group as Warning.
                                sd.WARNING_STATUS = isWarning ? 30 : 20;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This step leaves the order header unchanged.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
        }

        /// <summary>
        /// Values match the literal 20 and 30 written to WARNING_STATUS.
        /// </summary>
        enum WarningStatus
        {
            [Description("开放")]
            Open = 10,

            [Description("正常")]
            Normal = 20,

            [Description("警告")]
            Warining = 30
        }
    }
}
