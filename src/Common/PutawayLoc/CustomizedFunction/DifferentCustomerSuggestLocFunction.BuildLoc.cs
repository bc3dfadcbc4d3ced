/*
 * Narrows the put-away locations from the configured rule strategy so that locations in a given
 * category that already hold stock for a different customer are not suggested. BuildLoc runs the
 * base strategy first and filters only when there is both a result and a customer id.
 * ReceiptPutawayFunction works separately: it computes suggested locations for a receipt put-away
 * line through ReceiptService and stores them in LocIds. GetLocs returns that list, so it yields
 * null until that method has run.
 */
using Newtonsoft.Json;
using Zensalor.Framework;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Other.Options;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.Service.WebWork;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    /// <summary>
    /// 不同客户推荐到指定库区上架
    /// </summary>
    public class DifferentCustomerSuggestLocFunction : PutawayConfigureRuleStrategy, ICustomizedFunction
    {
        /// <summary>
        /// 缓存货位中获取
        /// </summary>
        private List<string> LocIds;
        public DifferentCustomerSuggestLocFunction(IWmsWorkContext unity) : base(unity)
        {
          
        }

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            var locs = base.BuildLoc(request);
            // With no base result or no customer id there is nothing to compare stock against, so
            // the base list goes back unchanged.
            if (StringHelper.IsEmpty(locs) || string.IsNullOrEmpty(request?.CustomerId))
            {
                return locs;
            }
            return FilterLocs(locs, request.CustomerId);
        }

        /// <summary>
        /// 过滤
        /// </summary>
        /// <param name="locIds"></param>
        private List<string> FilterLocs(List<string> locIds, string CustomerId)
        {
            //移位上架是全部货位推荐，上架是根据客户推荐的
            var shuttleLocIds = aini.GetQueryableByQuery<location>(x => locIds.Contains(x.LOC) && x.LOC_CATEGORY_SC == "CSSHJ").Select(x => x.LOC).ToList();
            //不存在穿梭机货位
            if (StringHelper.IsEmpty(shuttleLocIds))
            {
                // If no candidate is in the "CSSHJ" category, no location can be excluded.
                return locIds;
            }
            //其它客户编码
            var otherExistLocIds = aini.GetQueryableByQuery<vinventory>(x => shuttleLocIds.Contains(x.LOC) && x.LOT_ATTR13 != CustomerId && x.INV_QTY > 0).Select(x => x.LOC).Distinct().ToList();    //穿梭机特殊逻辑
            // Except keeps the order of locIds but also drops repeated entries. Example: locIds
            // [L1,L2,L3], where L2 and L3 are in the category, L3 holds positive stock with
            // LOT_ATTR13 "C2", and the customer is "C1". The result is [L1,L2]: L2 stays because
            // it holds no positive stock for another customer.
            return locIds.Except(otherExistLocIds).ToList();
        }

        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)//扩展上架方法
        {
        }

        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {
        }

        public List<string> GetLocs()
        {
            // Null until ReceiptPutawayFunction has assigned the list.
            return this.LocIds;
        }

        #region 扩展方法
        /// <summary>
        /// 扩展
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="sku"></param>
        /// <param name="putawatyDetail"></param>
        /// <param name="rdhModel"></param>
        /// <param name="putawayQty"></param>
        /// <param name="ruleDetail">上架策略明细</param>
        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)//扩展上架方法
        {
            var recrptService = unity.Resolve<ReceiptService>();
            //解析属性
            var attrDto = new LotAttributeDTO();
            // The request's lot attributes are taken from the receipt history row.
            attrDto.Extend(rdhModel);
            SuggestLocRequestDTO locrequest = new SuggestLocRequestDTO()
            {
                OwnerId = putawatyDetail.OWNER_ID,
                SkuId = putawatyDetail.SKU_ID,
                LpnId = putawatyDetail.LPN_ID,
                CaseId = putawatyDetail.CASE_ID,
                KeyLot = putawatyDetail.KEY_LOT,
                Lot = attrDto,
                PackId = putawatyDetail.PACK_ID,
                RDHGuid = rdhModel.GUID,
                Qty = putawayQty,
                ReceiptId = putawatyDetail.RECEIPT_ID,
                SkuOwnerId = putawatyDetail.SKU_OWNER_ID,
                FromLoc = putawatyDetail.LOC    //ASRS库上架货位用
            };
            // Requests one location quantity, evaluated in batches of 500. Without a rule detail,
            // both the rule id and the line ids stay null; otherwise only that single rule line is
            // used.
            LocIds = recrptService.CalcSuggestLocIds(locrequest, new SuggestLocOptions()
            {
                PutawayRuleId = ruleDetail?.PUTAWAY_RULE_ID,
                putawayRuleLineIds = ruleDetail == null ? null : new List<decimal> { ruleDetail.LINE_ID },
                SuggestLocBatchCount = 500,
                SuggestLocQty = 1
            }).LocIds;
        }
        #endregion
    }
}
