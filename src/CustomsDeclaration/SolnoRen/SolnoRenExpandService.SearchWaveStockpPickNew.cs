/*
 * Serves picking queries for wave orders that are designated to the logged-in user. Each method
 * keeps only stock-up detail rows with status New or PartStockup, DESIGNATE_BY equal to the
 * current user and IS_DESIGNATE "Y". SearchWaveStockpPickNew merges those rows into pick lines,
 * sorts them and returns the single line that GoSkipProcessor selects. SearchOrderStockpPick
 * totals the remaining quantity for each order. GetStockPickResult returns Y/N flags telling
 * whether anything is left to pick for the wave, for a location, and for a SKU at that location.
 */
using System;
using System.Web;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.FTPClient;
using SCM.WMS7.DTO.ExpandAttribute;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Security.Cryptography;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Configration;
using SCM.WMS7.Service.Common.OpertionExtend;
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Log;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// 新的波次单明细拣货扫条码方法
        /// </summary>
        /// <param name="search"></param>
        /// <param name="skipSetting"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public ShippingWaveStockPickQueryResponeDTO SearchWaveStockpPickNew(SearchParameters search, GoSkipSetting skipSetting, List<string> ids)
        {
            // Stops before any database access when StringHelper.IsEmpty reports the id list as
            // empty or when no search parameters were passed.
            if (StringHelper.IsEmpty(ids) || search == null)
            {
                throw new BusinessException("查询参数不能为空");
            }

            // Only rows in these two statuses are still pickable; GetStockPickResult builds the
            // same status set inline.
            List<int> stockUpStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

            // Only the id, cancel flag and converge location of each order are read. They are used
            // to exclude cancelled orders and, during grouping, to find the converge location of
            // each detail row.
            var oderList = repo.GetQueryableByQuery<shipping_order>(s => ids.Contains(s.SHIPPING_ORDER_ID), true).Select(s => new
            {
                s.SHIPPING_ORDER_ID,
                s.IS_CANCEL,
                s.LOC_CONVERGE
            }).ToList();

            // Cancelled order ids are excluded from both the line-remark lookup and the stock-up
            // detail query.
            List<string> cancelOrderIds = oderList.Where(w => w.IS_CANCEL == "Y").Select(s => s.SHIPPING_ORDER_ID).ToList();

            List<string>  searchDetailids= ids.Where(w => !cancelOrderIds.Contains(w)).ToList();
            // Line remarks are matched to detail rows during grouping, by order id and by LINE_ID
            // equal to ORDER_LINE_ID.
            var oderDetailUdfList = repo.GetQueryableByQuery<shipping_detail_udf>(s => searchDetailids.Contains(s.SHIPPING_ORDER_ID), true)
                .Select(s => new
                {
                    s.SHIPPING_ORDER_ID,
                    s.LINE_ID,
                    s.SOD_REMARK
                }).ToList();

            string userid = LoginUser.UserID;
            LogEx.LogInfo($"当前登录人:{userid}");

            // The caller's dynamic QueryModel is applied first and the fixed status, cancel and
            // designation filters after it. The rows are only read here, so they are not tracked.
            var details = repo.GetQueryableByQuery<shipping_stockup_detail>(q => true, false).Where(search.QueryModel, "")
                .Where(x => stockUpStatus.Contains(x.STOCKUP_STATUS_SC)
                      && !cancelOrderIds.Contains(x.SHIPPING_ORDER_ID)
                      && x.DESIGNATE_BY == userid
                      && x.IS_DESIGNATE == "Y")
                .AsNoTracking()
                .ToList();

            // Because this check throws on an empty result, the grouping below has at least one
            // group, which result.First() relies on.
            if (StringHelper.IsEmpty(details))
            {
                throw new BusinessException("没有查询到明细信息");
            }

            CacheOwnerInfo cache = unity.Resolve<CacheOwnerInfo>();

            //获取所有库位，然后存放一波，避免后台竟然又出现了循环查数据库的情况
            List<ShippingWaveStockPickQueryResponeDTO> lstRes = new List<ShippingWaveStockPickQueryResponeDTO>();
            // Every distinct location is fetched in one query, so each pick line looks up its
            // logical location key in memory.
            var locs = details.Select(x => x.LOC).Distinct();
            var locdata = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.location>(x => locs.Contains(x.LOC), true)
                .Select(s => new
                {
                    s.LOC,
                    s.PK_LOGICAL_LOC
                }).ToList();

            // Rows join one pick line only when owner, SKU, location, converge location, line
            // remark and lot attribute 03 all match. For example, two rows with the same SKU and
            // location but different LOT_ATTR03 become two lines. An empty converge location is
            // replaced with DataNull.TheNull.
            var result = details.GroupBy(o =>
            {
                string convergeLoc = oderList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == o.SHIPPING_ORDER_ID)?.LOC_CONVERGE;
                return new { owner = o.OWNER_ID, sku = o.SKU_ID, loc = o.LOC, convergeLoc = string.IsNullOrEmpty(convergeLoc) ? DataNull.TheNull : convergeLoc, SOD_REMARK = oderDetailUdfList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == o.SHIPPING_ORDER_ID && f.LINE_ID ==o.ORDER_LINE_ID)?.SOD_REMARK,LOT_Attr03=o.LOT_ATTR03 };
            });

            // Loads SKU rules for every SKU in the groups, under the owner of the first group;
            // GetSkuRule reads them per line below.
            cache.AddSkuRules(result.First().Key.owner, result.Select(s => s.Key.sku).ToArray());
            foreach (var item in result)
            {
                ShippingWaveStockPickQueryResponeDTO single = new ShippingWaveStockPickQueryResponeDTO();

                single.SKU_ID = item.Key.sku;
                single.LOC = item.Key.loc;
                single.SKU_NAME = item.First().SKU_NAME;

                //计算出库数量
                //这边存储的是该波次的需要操作的拣货详情，是重算过的，所以这边的拣货数计算方式是又重新算了一遍 备货-拣货，
                single.PICKED_QTY = item.Sum(x => x.STOCKUP_QTY - x.PICKED_QTY);


                single.PICKED_UOM = item.First().UOM_ID;
                single.PRODUCE_DATE = item.First().PRODUCE_DATE;
                single.OWNER_ID = item.Key.owner;
                // Lists the orders feeding this line, each only once.
                single.SHIPPING_ORDER_IDS = item.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

                // True only when a rule exists and its SKU_GROUP4 equals "是". A missing rule gives
                // false.
                single.IS_FLLING_PROGRAMING = cache.GetSkuRule(single.OWNER_ID, item.Key.sku)?.SKU_GROUP4 == "是";

                single.LOC_CONVERGE = item.Key.convergeLoc;

                // Joins the group key parts with underscores, for example "A1_L01_C1_R_X". It
                // serves as the secondary sort key below.
                single.SKU_LOC_CONVERGE_REMARK_ATTR3 = $"{item.Key.sku}_{item.Key.loc}_{item.Key.convergeLoc}_{item.Key.SOD_REMARK}_{item.Key.LOT_Attr03}";
                single.PK_LOGICAL_LOC = locdata.FirstOrDefault(o => o.LOC == item.Key.loc).PK_LOGICAL_LOC;
                single.SOD_REMARK = item.Key.SOD_REMARK;
                single.LOT_ATTR03 = item.Key.LOT_Attr03;

                lstRes.Add(single);
            }

            // This order fixes the sequence that the skip index moves through: logical location
            // first, then the composite key.
            lstRes = lstRes.OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(n => n.SKU_LOC_CONVERGE_REMARK_ATTR3).ToList();

            // An index outside the list means no line is available. With a direction set, a "no
            // previous" or "no next" material message is thrown depending on the direction.
            // Otherwise null is returned.
            int targetIndex = new GoSkipProcessor<ShippingWaveStockPickQueryResponeDTO>().CalcSkipIndex(lstRes, skipSetting);
            if (targetIndex < 0 || targetIndex >= lstRes.Count)
            {
                if (skipSetting != null && skipSetting.Direction != null)
                {
                    throw new BusinessException(skipSetting.Direction.Value == LocDirection.Up ? C.R("没有上一物料了") : C.R("没有下一物料了"));
                }
                return null;
            }
            // A converge location that CommonMethod.GetRealString reduces to empty is returned as
            // an empty string. The chosen item is changed in place.
            if (string.IsNullOrEmpty(CommonMethod.GetRealString(lstRes[targetIndex].LOC_CONVERGE)))
            {
                lstRes[targetIndex].LOC_CONVERGE = "";
            }
            return lstRes[targetIndex];
        }



        /// <summary>
        /// 拣货查询（pda传ids）
        /// </summary>
        /// <param name="waveid"></param>
        /// <param name="sku"></param>
        /// <param name="loc"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<object> SearchOrderStockpPick(string waveid, string sku, string loc, List<string> ids)
        {
            ///下架状态    
            List<int> stockUpStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

            #region 明细查询
            // Builds the dynamic conditions: the order id is in ids, and the wave, SKU and
            // location are equal to the arguments.
            var search = new SearchParameters();

            search.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = ids });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Method = QueryMethod.Equal, Value = waveid });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.Equal, Value = sku });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.Equal, Value = loc });

            // The status and designation filters are applied to the rows returned by GetByPage.
            var details = repo.GetByPage<v_shipping_stockup_detail>(search, "", false)
                .Where(x => stockUpStatus.Contains(x.STOCKUP_STATUS_SC)
                      && x.DESIGNATE_BY == LoginUser.UserID
                      && x.IS_DESIGNATE == "Y").ToList();
            #endregion  明细查询

            // Orders are loaded only to report each one's IS_CANCEL flag.
            var orders = repo.GetByIDs<shipping_order>(s => s.SHIPPING_ORDER_ID, ids, false).ToList();

            // Produces one object per order with at least one matching row. Qty is the sum of
            // stock-up minus picked, and IS_CANCEL is null when the order was not found.
            return details.GroupBy(x => x.SHIPPING_ORDER_ID).ToDictionary(x => x.Key, y =>
                new
                {
                    Order_Id = y.ToList().FirstOrDefault().SHIPPING_ORDER_ID,
                    Qty = y.ToList().Sum(m => m.STOCKUP_QTY - m.PICKED_QTY),
                    IS_CANCEL = orders.FirstOrDefault(x => x.SHIPPING_ORDER_ID == y.ToList().FirstOrDefault().SHIPPING_ORDER_ID)?.IS_CANCEL
                }).Select(x => x.Value).Cast<object>().ToList();
        }

        /// <summary>
        /// Throws when every order in ids is cancelled. Otherwise "Y" in ACTIVE, LOC or ITEM means
        /// no pickable designated row is left for the wave, for the location, or for the SKU at the
        /// location. For example, with rows left only at L02 and loc L01, the result is ACTIVE "N",
        /// LOC "Y", ITEM "Y".
        /// </summary>
        private object GetStockPickResult(string waveId, string skuId, string loc, List<string> ids)
        {
            // 已取消的出库单不计算
            List<shipping_order> orders = repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, ids, true)
                .Where(x => x.IS_CANCEL != "Y").ToList();

            if (StringHelper.IsEmpty(orders))
            {
                throw new Exception("拣货失败：该波次单的所有出库单均已取消");
            }

            // From here on, ids holds only the orders that are not cancelled, so cancelled orders'
            // rows never count as remaining.
            ids = orders.Select(x => x.SHIPPING_ORDER_ID).ToList();

            var allLoc = repo.GetByQuery<shipping_stockup_detail>(
                x => x.WAVE_ID == waveId
                && ids.Contains(x.SHIPPING_ORDER_ID)
                && new List<int> { OrderStockupStatus.New, OrderStockupStatus.PartStockup }.Contains(x.STOCKUP_STATUS_SC)
                && x.DESIGNATE_BY == LoginUser.UserID
                && x.IS_DESIGNATE == "Y"
                , true, true);

            // When allLoc is empty or null, all three flags come out "Y".
            return new
            {
                ACTIVE = StringHelper.IsEmpty(allLoc) ? "Y" : "N",
                LOC = allLoc?.FirstOrDefault(x => x.LOC == loc) == null ? "Y" : "N",
                ITEM = allLoc?.FirstOrDefault(x => x.LOC == loc && x.SKU_ID == skuId) == null ? "Y" : "N",
            };
        }
    }
}
