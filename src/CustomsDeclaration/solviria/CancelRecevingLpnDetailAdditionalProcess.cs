/*
 * Rolls back the box-code side of cancelled receipts. It keeps only receipt history rows that have
 * a pallet (LPN_ID not empty and not "N/A") and a LOT_ATTR01. For those rows it loads the matching
 * SKU rows and the lpn_detail rows still in status 收货, then checks and reverses those lpn_detail
 * rows for each pallet and lot pair. Exceute fixes the order: the filtered list in datas feeds
 * SetSkus and BuildDetailSearch, so it is set first. The loaded skus and lpnDetails are shared
 * fields that UpdateLpnDetails reads, and it changes the loaded objects in place.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    /// <summary>
    /// Exceute overwrites the state fields on every call, so an instance should not serve
    /// overlapping calls.
    /// </summary>
    public class CancelRecevingLpnDetailAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        public CancelRecevingLpnDetailAdditionalProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.lpnDetailRelatedData = unity.Resolve<ICacheLpnDetailRelatedData>();
        }
        private string receiptId;
        private List<lpn_detail> lpnDetails;
        private List<receipt_detail_history> datas;
        private List<v_sku_list> skus;
        private ICacheLpnDetailRelatedData lpnDetailRelatedData;

        public void Exceute(List<receipt_detail_history> data)
        {
            SetReceiptDetailHistorys(data);
            // Returning here skips both lookups, and it keeps datas.First() in SetSkus from
            // running on an empty list.
            if (!datas.Any())
            {
                return;
            }
            SetSkus();
            SetLpnDetails();
            UpdateLpnDetails();
        }

        private void UpdateLpnDetails()
        {
            // Each pallet and lot pair is checked and reversed once, using its summed quantity;
            // e.g. two rows on pallet P1, lot L1 with 2 and 1 received form one group with reveQty
            // 3.
            foreach (KeyValuePair<string, List<receipt_detail_history>> item in (from a in datas
                                                                                 group a by CommonMethod.GenerateUniqueKey(new string[]
                                                                                 {
                                                                                         a.LPN_ID,
                                                                                         a.LOT_ATTR01
                                                                                 })
                into n
                                                                                 select n).ToDictionary((IGrouping<string, receipt_detail_history> n) => n.Key, (IGrouping<string, receipt_detail_history> n) => n.ToList<receipt_detail_history>()))
            {
                decimal reveQty = item.Value.Sum((receipt_detail_history s) => s.RECEIVED_QTY.Value);
                // The SKU comes from the group's first row and must be among the rows SetSkus
                // loaded, or First throws.
                v_sku_list sku = skus.First((v_sku_list a) => a.SKU_ID == item.Value.First().SKU_ID);
                receipt_detail_history detail = item.Value.First<receipt_detail_history>();
                // Promotion SKUs (IS_SALE_PROMPTION "Y") are skipped; only the other SKUs touch
                // lpn_detail rows.
                if (IsCodeSku(sku))
                {
                    List<lpn_detail> current = GetCurrentLpnDetails(item.Value.First<receipt_detail_history>().LPN_ID, item.Value.First<receipt_detail_history>().LOT_ATTR01);
                    // Within the pair, the row flagged LPN_DUDF10 "Y" carries a quantity, while
                    // each other row stands for one box code; if several rows are flagged, the
                    // newest is taken.
                    lpn_detail notCodeItem = current.FirstOrDefault((lpn_detail a) => a.LPN_DUDF10 == "Y");
                    List<lpn_detail> hasCodeItem = current.Where((lpn_detail a) => a.LPN_DUDF10 != "Y").ToList<lpn_detail>();
                    // All checks run before either update, so a failing group leaves its own rows
                    // unchanged, but groups handled earlier in the loop keep their changes.
                    CheckLpnDetails(current, detail);
                    CheckNotCodeLpnDetailQty(notCodeItem, detail, reveQty);
                    CheckHasCodeLpnDetailQty(hasCodeItem, detail, reveQty);
                    // Both updates apply the same reveQty: with reveQty 3, a flagged QTY of 5
                    // becomes 2 and keeps its status, and of five code rows the three newest go
                    // back to 新建.
                    UpdateNotCodeLpnDetail(notCodeItem, reveQty);
                    UpdateHasCodeLpnDetails(hasCodeItem, reveQty);
                }
            }
        }

        private bool IsCodeSku(v_sku_list sku)
        {
            return sku.IS_SALE_PROMPTION != "Y";
        }

        private void UpdateHasCodeLpnDetails(List<lpn_detail> items, decimal reveQty)
        {
            if (!items.Any())
            {
                return;
            }
            // Rows arrive newest UPDATED_DATE first, so the most recently updated box codes are
            // the ones reset.
            items = items.Take(reveQty.ToIntNum()).ToList<lpn_detail>();
            foreach (lpn_detail item in items)
            {
                item.STATUS = LpnDetailStatus.新建.Ordinal();
            }
        }

        private void UpdateNotCodeLpnDetail(lpn_detail item, decimal reveQty)
        {
            if (item == null)
            {
                return;
            }
            item.QTY = item.QTY - reveQty;
            // Only a quantity that reaches exactly zero resets the status;
            // CheckNotCodeLpnDetailQty has already rejected a negative result.
            if (item.QTY == 0m)
            {
                item.STATUS = LpnDetailStatus.新建.Ordinal();
            }
        }

        private List<lpn_detail> GetCurrentLpnDetails(string toLpn, string proLot)
        {
            // Reads the preloaded lpnDetails, so only rows in status 收货 can match.
            return (from a in lpnDetails
                    where a.TO_LPN_ID == toLpn && a.PRODUCT_LOT_NO == proLot
                    orderby a.UPDATED_DATE descending
                    select a).ToList<lpn_detail>();
        }

        private void SetLpnDetails()
        {
            lpnDetails = lpnDetailRelatedData.SearchLpnDetails(BuildDetailSearch());
        }

        private void SetReceiptDetailHistorys(List<receipt_detail_history> data)
        {
            // Rows without a pallet or without LOT_ATTR01 are dropped, since both fields form the
            // grouping key and the lpn_detail lookup.
            datas = (from a in data
                     where !string.IsNullOrEmpty(a.LPN_ID) && a.LPN_ID != "N/A" && !string.IsNullOrEmpty(a.LOT_ATTR01)
                     select a).ToList<receipt_detail_history>();
        }

        private void SetSkus()
        {
            List<string> skuids = (from a in datas
                                   select a.SKU_ID).Distinct<string>().ToList<string>();
            // SKUs are looked up only under the first row's OWNER_ID, so rows of another owner
            // find no SKU.
            skus = repo.GetByQuery<v_sku_list>((v_sku_list a) => a.OWNER_ID == datas.First<receipt_detail_history>().OWNER_ID && skuids.Contains(a.SKU_ID), true, false);
        }

        private QueryModel BuildDetailSearch()
        {
            // Pallets and lots are matched as separate lists, so rows can load for pallet and lot
            // pairs that are not in datas; GetCurrentLpnDetails narrows the rows back to exact
            // pairs.
            return new QueryModel
            {
                Items =
                {
                    new ConditionItem
                    {
                        Field = "TO_LPN_ID",
                        Method = QueryMethod.In,
                        Value = (from a in datas
                                 select a.LPN_ID).Distinct<string>().ToList<string>()
                    },
                    new ConditionItem
                    {
                        Field = "PRODUCT_LOT_NO",
                        Method = QueryMethod.In,
                        Value = (from a in datas
                                 select a.LOT_ATTR01).Distinct<string>().ToList<string>()
                    },
                    new ConditionItem
                    {
                        Field = "STATUS",
                        Method = QueryMethod.Equal,
                        Value = LpnDetailStatus.收货.Ordinal()
                    }
                }
            };
        }

        private void CheckLpnDetails(List<lpn_detail> items, receipt_detail_history detail)
        {
            if (!items.Any())
            {
                throw new BusinessException("托盘号【" + detail.LPN_ID + "】批次属性01【" + detail.LOT_ATTR01 + "】未匹配到箱码信息");
            }
        }

        private void CheckNotCodeLpnDetailQty(lpn_detail item, receipt_detail_history detail, decimal reveQty)
        {
            if (item == null)
            {
                return;
            }
            decimal? qty = item.QTY - reveQty;
            decimal num = 0m;
            // This is a lifted comparison: a null QTY makes qty null, and then nothing is thrown.
            // Otherwise, e.g. QTY 2 with reveQty 3 gives -1 and fails.
            if (qty.GetValueOrDefault() < num & qty != null)
            {
                throw new BusinessException(string.Format("托盘号【{0}】批次属性01【{1}】取消收货数量【{2}】不能超过箱码收货数量【{3}】", new object[]
                {
                        detail.LPN_ID,
                        detail.LOT_ATTR01,
                        reveQty,
                        item.QTY
                }));
            }
        }

        private void CheckHasCodeLpnDetailQty(List<lpn_detail> items, receipt_detail_history detail, decimal reveQty)
        {
            if (!items.Any())
            {
                return;
            }
            // Each code row counts as one unit, so 4 cancelled against 3 code rows throws.
            if (reveQty > items.Count<lpn_detail>())
            {
                throw new BusinessException(string.Format("托盘号【{0}】批次属性01【{1}】取消收货数量【{2}】不能超过收货的箱码数量【{3}】", new object[]
                {
                        detail.LPN_ID,
                        detail.LOT_ATTR01,
                        reveQty.ToIntNum(),
                        items.Count<lpn_detail>()
                }));
            }
        }
    }
}
