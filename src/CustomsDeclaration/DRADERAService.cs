/*
 * Builds receiving defaults for a receipt line, looks up the previous material lot for a receipt,
 * and flags storage locations as ready to ship by how many pallets they hold. GetSkuReceivingData
 * reads the receipt, its line, current stock and cached owner rules, then derives produce and
 * expiry dates, a putaway location and lot hints. A history location is preferred to a suggested
 * one. LocCheckShipping rewrites LOCATION_UDF1 through raw SQL on the shared unit of work and
 * commits at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using static SCM.WMS7.Model.Models.shipping_order_header;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.SP;
using SCM.WMS7.DTO.Query;
using Quantum.Applications.DynamicSearch.Core;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.Tool;
using SCM.WMS7.Service.Common.LicenseHelper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class DRADERAService : SCM.WMS7.Service.Common.ApplicationService.AppServiceBase
    {
        /// <summary>
        /// Repository behind every read and raw SQL query in this class.
        /// </summary>
        CrudRepositoryBase _repo;

        /// <summary>
        /// 获取验收SKU业务信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="IsSuggectLoc"></param>
        /// <returns></returns>
        public ProductReceivingDTO GetSkuReceivingData(string receiptId, decimal lineId, string extLot, bool IsSuggectLoc = false, bool notSuggectLoc = false, bool isProduceReceipt = true)
        {
            DateTime produceDate = DateTime.Now;
            DateTime? expireDate = null;

            var receipt = _repo.Get<receipt>(q => q.RECEIPT_ID == receiptId, true).CheckExists(Tips._10024);

            var rd = _repo.Get<v_receipt_detail>(q => q.RECEIPT_ID == receiptId && q.LINE_ID == lineId, true).CheckExists(Tips._10025);

            var receiptUdf = _repo.Get<receipt_udf>(q => q.RECEIPT_ID == receiptId);

            string ownerId = rd.OWNER_ID;

            string skuId = rd.SKU_ID;

            // Stock is matched on SKU only, not owner, and a zero quantity is excluded. The extLot
            // filter below narrows this list for the location lookup too.
            var invs = _repo.GetByQuery<vinventory>(q => q.INV_QTY > 0 && q.SKU_ID == skuId, true, true);

            // Falls back to stock dates when R_UDF1 is missing or unparseable. A failed TryParse
            // leaves produceDate at its default, so it is reset to now first. The oldest receipt
            // with a produce date supplies the value.
            if (isProduceReceipt && (string.IsNullOrWhiteSpace(receiptUdf?.R_UDF1) || !DateTime.TryParse(receiptUdf.R_UDF1, out produceDate)))
            {
                produceDate = DateTime.Now;
                if (invs.Any())
                {
                    if (!string.IsNullOrWhiteSpace(extLot))
                        invs = invs.Where(w => w.EXTERNAL_LOT == extLot).ToList();

                    var oldInv = invs.OrderBy(o => o.RECEIPT_DATE).FirstOrDefault();

                    if (oldInv != null && oldInv.PRODUCE_DATE != null)
                    {
                        produceDate = oldInv.PRODUCE_DATE.Value;
                    }
                }
            }
            else if (!isProduceReceipt)
            {
                // For non-produce receipts the line's own produce date is used unless it is null
                // or MinValue. Otherwise it stays at now.
                if (rd.PRODUCE_DATE != null && rd.PRODUCE_DATE != DateTime.MinValue)
                {
                    produceDate = rd.PRODUCE_DATE.Value;
                }
            }

            string loc = "";
            // 获取入库历史, 取最后入库的LOC
            if (!invs.IsEmpty())
            {
                // Finds the newest history row whose receipt and lot both occur in the current
                // stock. Ties on receipt date are broken by creation date, and that row's location
                // becomes the candidate.
                var lots = invs.Select(x => x.LOT).Distinct().ToList();
                var receipotIds = invs.Select(x => x.RECEIPT_ID).Distinct().ToList();

                loc = _repo
                    .GetQueryableByQuery<receipt_detail_history>(x => receipotIds.Contains(x.RECEIPT_ID) && lots.Contains(x.LOT), true)
                    .OrderByDescending(x => x.RECEIPT_DATE)
                    .ThenByDescending(b => b.CREATED_DATE)
                    .Select(x => x.LOC)
                    .FirstOrDefault();
            }

            var gr = this.Unity.Resolve<CacheOwnerInfo>();

            var rule = gr.GetSkuRule(ownerId, skuId);

            // Expiry is the produce date plus SHELF_LIFE_DAYS, for example 90 days later for a
            // 90-day rule. A null shelf life adds 0, so expiry equals the produce date.
            rule.CheckExists(Tips._10012);

            if (rule != null)
            {
                expireDate = produceDate.AddDays(Convert.ToDouble(rule.SHELF_LIFE_DAYS ?? 0));
            }

            var sku = gr.GetSku(ownerId, skuId);

            sku.CheckExists(Tips._10012);

            var skuPackService = this.Unity.Resolve<ISkuPackService>();

            // Init must run before the pack lookups. The detail fetched with "1" supplies
            // EA_UOM_ID, and the one fetched with "4" supplies PACK_QTY, which is 0 when absent.
            skuPackService.Init(sku.PACK_ID);

            var EA = skuPackService.GetPackDetailData("1");

            var CS = skuPackService.GetPackDetailData("4");

            // A history location that CheckLocIsAllowReceiving rejects is marked "可出库" and
            // dropped. An empty loc then lets the suggestion step below run.
            if (!string.IsNullOrEmpty(loc) && !CheckLocIsAllowReceiving(receiptId, loc, out string locc))
            {
                //修改不允许该货位入库
                this.Unity.Resolve<ILocationService>().BatchUpdateLocUdf(new List<LocationEditDTO> { new LocationEditDTO { LOC = loc, LOCATION_UDF1 = "可出库" } });

                loc = string.Empty;
            }

            // 查询推荐货位并判断是否可以入库 
            SuggectLocResponseDTO suggectLocResponseDTO = null;

            // Because && binds tighter than ||, IsSuggectLoc forces a suggestion even when
            // notSuggectLoc is set. Without it, a suggestion runs only when notSuggectLoc is false
            // and no location is known yet.
            if (!notSuggectLoc && string.IsNullOrEmpty(loc) || IsSuggectLoc)
            {
                // Asks for one location, searched in batches of 200. When extLot is given, it
                // restricts candidates to an EXTERNAL_LOT equal to it.
                var opt = new SuggestLocOptions
                {
                    SuggestLocQty = 1,
                    SuggestLocBatchCount = 200,
                    IsLockInvSuggested = true,
                    IsSameLpnToSameLoc = true,
                    putawaySuggestLocFilter = string.IsNullOrWhiteSpace(extLot) ? null : new QueryModel
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem()
                            {
                                Field="EXTERNAL_LOT",
                                Method= QueryMethod.EQ,
                                Value = extLot,
                            }
                        }
                    }
                };

                suggectLocResponseDTO = this.GetSuggestLocs(rd, opt); // 执行推荐货位

            }

            #region 如果入库类型为超袋入库和大员入库，就把收货原料批次，品名，单位查找出来

            string preLotNO = null, preLotSkuName = null, preLotUOM = null;

            // Previous-lot lookup applies only to CXY and DY receipts. Other types, or a receipt
            // with no vendor, leave all three values null.
            if (new List<string>() { "CXY", "DY" }.Contains(receipt.RECEIPT_TYPE_SC))
            {
                // Cutoff is midnight thirty days before today, as a string for the SQL parameter.
                var dt = DateTime.Now.Date.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");

                var vendorId = _repo.Get<receipt_trade_partner>(q => q.RECEIPT_ID == receiptId)?.VENDOR_ID;

                if (!string.IsNullOrWhiteSpace(vendorId))
                {
                    var preLotData = _repo.SqlQuery<receipt_detail_history>(
                        @"SELECT a.*,e.R_UDF1 as RDH_UDF10 FROM RECEIPT_DETAIL_HISTORY as a JOIN RECEIPT_TRADE_PARTNER as b ON a.RECEIPT_ID = b.RECEIPT_ID
                                          JOIN RECEIPT_UDF as e ON a.RECEIPT_ID = e.RECEIPT_ID
                                          JOIN RECEIPT as f ON f.RECEIPT_ID = a.RECEIPT_ID
                                          WHERE a.CREATED_DATE > @dt AND f.RECEIPT_TYPE_SC = 'CXY' AND a.RECEIPT_ID != @receiptId AND b.VENDOR_ID = @vendorId ORDER BY a.RECEIPT_DATE DESC LIMIT 1",
                        new { dt, receiptId, vendorId })
                        .FirstOrDefault();

                    if (preLotData != null)
                    {
                        // RDH_UDF10 carries the matched receipt's R_UDF1 and is used when not
                        // blank; otherwise the receipt id is used. With no match, the current
                        // receipt id becomes the lot number.
                        preLotNO = string.IsNullOrWhiteSpace(preLotData.RDH_UDF10) ? preLotData.RECEIPT_ID : preLotData.RDH_UDF10;
                        preLotSkuName = preLotData.SKU_NAME;
                        preLotUOM = preLotData.UOM_ID;
                    }
                    else
                    {
                        preLotNO = receiptId;
                    }
                }
            }
            #endregion

            // LOC is null when notSuggectLoc is true; otherwise the first suggested location is
            // used, then the history location.
            return new ProductReceivingDTO
            {
                RECEIPT_ID = receiptId,
                PRODUCE_DATE = produceDate,
                EXPIRE_DATE = expireDate,
                SHELF_LIFE_DAYS = rule?.SHELF_LIFE_DAYS,
                EA_UOM_ID = EA?.UOM_ID,
                PACK_QTY = CS?.PACK_QTY ?? 0,
                LOC = notSuggectLoc ? null : suggectLocResponseDTO?.LocIds.FirstOrDefault() ?? loc,
                PRE_LOT_NO = preLotNO,
                PRE_LOT_SKU_NAME = preLotSkuName,
                PRE_LOT_UOM = preLotUOM
            };
        }

        /// <summary>
        /// 根据原料批次获取批次品名
        /// </summary>
        /// <returns></returns>
        public object GetPreLotData(string preLotNO)
        {
            // Searches CXY receipt history from the last thirty days where either the receipt's
            // R_UDF1 or its receipt id equals preLotNO. Only the newest row by receipt date is
            // taken. With no match, the input comes back as LOT with an empty SKU_NAME.
            var dt = DateTime.Now.Date.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");

            var preLotData = _repo.SqlQuery<receipt_detail_history>(
                @"SELECT a.*,e.R_UDF1 as RDH_UDF10 FROM RECEIPT_DETAIL_HISTORY as a JOIN RECEIPT_TRADE_PARTNER as b ON a.RECEIPT_ID = b.RECEIPT_ID
                                          JOIN RECEIPT_UDF as e ON a.RECEIPT_ID = e.RECEIPT_ID
                                          JOIN RECEIPT as f ON f.RECEIPT_ID = a.RECEIPT_ID
                                          WHERE a.CREATED_DATE > @dt AND f.RECEIPT_TYPE_SC = 'CXY' AND (e.R_UDF1 = @preLotNO OR f.RECEIPT_ID = @preLotNO) ORDER BY a.RECEIPT_DATE DESC LIMIT 1",
                new { dt, preLotNO })
                .FirstOrDefault();

            if (preLotData != null)
            {
                return new { LOT = string.IsNullOrWhiteSpace(preLotData.RDH_UDF10) ? preLotData.RECEIPT_ID : preLotData.RDH_UDF10, SKU_NAME = preLotData.SKU_NAME };
            }
            else
            {
                return new { LOT = preLotNO, SKU_NAME = string.Empty };
            }
        }

        /// <summary>
        /// 检查是否有可用于分拣的库存
        /// </summary>
        private void CheckHasSPDs(string shippingOrderId, List<ShippingPickDetailQueryDTO> spds)
        {
            // An empty pick list for the order raises a BusinessException naming the shipping
            // order.
            if (spds.Count==0)
            {
                throw new BusinessException(string.Format("{0}[{1}]没有可分配库存".R(), "SHIPPING_ORDER_ID".R(), shippingOrderId));
            }
        }

        ///<summary>
        ///检查货位是否可出库
        ///</summary>
        public void LocCheckShipping(List<string> locTypes, int invLpnCheckQty, List<string> locs)
        {
            // A zero or negative threshold becomes 29.
            if (invLpnCheckQty <= 0)
                invLpnCheckQty = 29;

            //获取货位
            var query = _repo.GetQueryableByQuery<location>(q => locTypes.Contains(q.LOC_CATEGORY_SC), true);

            // An empty locs list leaves the query unfiltered, so every location of the given
            // categories is checked.
            if (!locs.IsEmpty())
            {
                query = query.Where(w => locs.Contains(w.LOC));
            }

            var _locs = query.ToList();

            // No matching locations means nothing to update, so the method logs and returns before
            // any SQL runs.
            if (_locs.IsEmpty())
            {
                LogEx.LogInfo("没有找到符合条件的货位");
                return;
            }

            //获取各货位的库存LPN数
            var locLpns = _repo.SqlQuery<LocationCheckShippingDTO>(
                "SELECT LOC,COUNT(DISTINCT LPN_ID) AS LPN_COUNT " +
                $" FROM inv_lot_loc_lpn_case WHERE INV_QTY > 0 AND LOC IN ('{string.Join("','", _locs.Select(s => s.LOC).ToArray())}') GROUP BY LOC").ToList();

            // Only locations with positive stock appear in locLpns, each with its distinct LPN
            // count.
            var invLocs = locLpns.Select(s => s.LOC).ToList();

            //修改为不可出库
            var uLocs = _locs.Where(w => !invLocs.Contains(w.LOC) && !string.IsNullOrWhiteSpace(w.LOCATION_UDF1)).Select(s => s.LOC).ToList();
            if (!uLocs.IsEmpty())
            {
                UnitOfWorkWrap.ExecuteBeforeSqlRaw($"UPDATE LOCATION SET LOCATION_UDF1 = null WHERE LOC IN ('{string.Join("','", uLocs.ToArray())}')");
            }

            //修改为可出库
            var canShippingLocs = locLpns.Where(w => w.LPN_COUNT >= invLpnCheckQty).Select(s => s.LOC).ToList();

            // Locations at or above the threshold are marked unless already "可出库". With threshold
            // 29, a location holding 30 LPNs is marked, and one holding 5 is left unchanged either
            // way.
            canShippingLocs = _locs.Where(w => canShippingLocs.Contains(w.LOC) && w.LOCATION_UDF1 != "可出库").Select(s => s.LOC).ToList();

            if (!canShippingLocs.IsEmpty())
            {
                UnitOfWorkWrap.ExecuteBeforeSqlRaw($"UPDATE LOCATION SET LOCATION_UDF1 = '可出库' WHERE LOC IN ('{string.Join("','", canShippingLocs.ToArray())}')");
            }

            // Commit runs after both updates, and only when at least one location matched.
            this.UnitOfWorkWrap.Commit();
        }
    }
}
