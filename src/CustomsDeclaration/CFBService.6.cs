/*
 * Serves warehouse outbound work: it finds the lot attributes behind replenishment move picks,
 * binds a picked label to a collection location, moves selected container details to another case
 * number, builds a paged review list of pick lines grouped by label and routing fields, lists
 * route or SO_UDF5 values for orders, and checks whether a label's other pick lines are reviewed.
 * Every method reads through the repo resolved in the constructor. LabelBindLoc and ChangeCase
 * write their changes by calling unitOfWork.Commit(true) after editing the loaded rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : Common.ApplicationService.AppServiceBase
    {
        /// <summary>
        /// repo comes from the container rather than a parameter; the unitOfWork kept here is the
        /// one that LabelBindLoc and ChangeCase commit through.
        /// </summary>
        public CFBService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// 获取订单移动任务拣货中的lot信息
        /// </summary>
        /// <param name="replenishments"></param>
        /// <returns></returns>
        public Dictionary<string, lot_attribute> GetReplenishmentMovePickLots(List<DTO.Query.ReplenishmentQueryDTO> replenishments)
        {
            var lots = new Dictionary<string, lot_attribute>();
            var moveIds = replenishments.Select(a => a.MOVE_ID).Distinct().ToList();
            // One query loads the pick details for all moves, grouped by MOVE_ID, so each move key
            // appears once and the Add below cannot hit a duplicate key.
            var movePickDetailGrp = repo.GetByQuery<Model.Models.inv_move_pick_detail>(a => moveIds.Contains(a.MOVE_ID), true).GroupBy(n => n.MOVE_ID).ToDictionary(n => n.Key, n => n.ToList());
            var lotids = movePickDetailGrp.Values.SelectMany(p => p).Select(a => a.LOT).Distinct().ToList();
            // Lot attributes for every lot seen are loaded in a single query and matched in memory
            // below.
            var lotlist = repo.GetQueryableByQuery<lot_attribute>(a => lotids.Contains(a.LOT)).ToList();
            foreach (var g in movePickDetailGrp) {
                // If several replenishment rows share a MOVE_ID, only the first is used. A move
                // with no detail matching its SKU and FROM_LOC, or whose lot has no attribute row,
                // is left out, so callers must expect missing keys.
                var replenishment = replenishments.Where(a => a.MOVE_ID == g.Key).FirstOrDefault();
                if (replenishment!=null)
                {
                    // Example: move M1 has details (SKU A, LOC X, LOT L1) and (SKU B, LOC Y, LOT
                    // L2), and the replenishment is SKU A from X, so lots["M1"] gets L1's
                    // attributes.
                    var lotString = g.Value.Where(a => a.SKU_ID == replenishment.SKU_ID && a.LOC == replenishment.FROM_LOC).FirstOrDefault()?.LOT;
                    if (!string.IsNullOrEmpty(lotString))
                    {
                        var lot = lotlist.Where(a => a.LOT == lotString).FirstOrDefault();
                        if (lot!=null)
                        {
                            lots.Add(g.Key, lot);
                        }
                    }
                }
            }
            return lots;
        }

        public void LabelBindLoc(string labelId, string loc)
        {
            var label = repo.Get<label>(a => a.LABEL_ID == labelId);
            // Only a location with usage CollectLoc counts, so a real location of another usage is
            // reported as not existing.
            var collectLoc = repo.Get<location>(a => a.LOC == loc && a.LOC_USAGE_SC== "CollectLoc");
            if (label==null)
            {
                throw new BusinessException("总拣标签" + labelId + "不存在");
            }
            // The label passes only when LABEL_UDF1 equals "拣货"; any other value is rejected as
            // not finished picking.
            if (label.LABEL_UDF1 != "拣货")
            {
                throw new BusinessException("总拣标签" + labelId + "未拣货完成");
            }
            if (collectLoc==null)
            {
                throw new BusinessException("货位" + loc + "不存在");
            }
            // LABEL_UDF3 gets the location and LABEL_UDF4 that location's zone.
            label.LABEL_UDF3 = loc;
            label.LABEL_UDF4 = collectLoc.ZONE_ID;
            repo.Update(label);
             unitOfWork.Commit(true);
        }

		/// <summary>
		/// 替换箱号
		/// </summary>
		/// <param name="oldCase"></param>
		/// <param name="newCase"></param>
		/// <param name="pickIds"></param>
		public void ChangeCase(string oldCase,string newCase,List<string> pickIds) {
			// Only rows that carry oldCase and belong to the given picks change, so other picks in
			// the same case keep the old number.
			var details = repo.GetByQuery<shipping_container_detail>(a => a.MIX_CONTAINER_FLAG == oldCase&& pickIds.Contains(a.PICK_ID),true);
			// An empty match throws instead of committing nothing.
			if (!details.Any()) {
				throw new BusinessException("未查询到容器明细信息");
			}
			details.ForEach(a => { a.MIX_CONTAINER_FLAG = newCase; });
			unitOfWork.Commit(true);
		}

		/// <summary>
		/// 查询标签复核信息
		/// </summary>
		/// <param name="Search"></param>
		/// <param name="orderFilter"></param>
		/// <param name="pickFilter"></param>
		/// <param name="labelFilter"></param>
		/// <returns></returns>
		public object SreachLabelReviewInfos(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters Search, QueryModel orderFilter, QueryModel pickFilter, QueryModel labelFilter) {
			List<v_shipping_pick_list> picks;
			IList<v_sku_list> skus;
			List<string> packIds;
			List<pack_detail> packDetails;
			// The label filter is turned into LABEL_IDs, and a pick then matches through TO_LPN_ID
			// or PICK_UDF2, both conditions sharing OrGroup "Label". The items are added to the
			// caller's pickFilter, so pickFilter must not be null here.
			if (labelFilter!=null&& labelFilter.Items.Any()) {
				//通过标签查询
				var labels = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.label>().Where(labelFilter, "").Select(x=>x.LABEL_ID).Distinct().ToList();
				LogEx.LogInfo("标签:" + JsonConvert.SerializeObject(labels));
				if (labels.Count==0) {
					return null;
				}
				pickFilter.Items.Add(new ConditionItem() { Field = "TO_LPN_ID", Method = QueryMethod.Any, Value = labels, OrGroup = "Label" });
				pickFilter.Items.Add(new ConditionItem() { Field = "PICK_UDF2", Method = QueryMethod.Any, Value = labels, OrGroup = "Label" });
			}
			// The order filter narrows picks to matching SHIPPING_ORDER_IDs, and an empty match
			// returns null early.
			if (orderFilter != null && orderFilter.Items.Any())
			{
				//通过订单
				var orders = repo.GetQueryableByQuery<v_shipping_list>().Where(orderFilter, "").Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
				LogEx.LogInfo("订单:" + JsonConvert.SerializeObject(orders));
				if (orders.Count == 0)
				{
					return null;
				}
				pickFilter.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Any, Value = orders });
			}
			LogEx.LogInfo("查询:" + JsonConvert.SerializeObject(pickFilter));
			picks = repo.GetQueryableByQuery<v_shipping_pick_list>().Where(pickFilter, "").ToList();
			if (!picks.Any()) {
				return null;
			}
			var skuIds = picks.Select(a => a.SKU_ID).ToList();
			var ownerIds = picks.Select(a => a.OWNER_ID).ToList();
			// SKU and owner lists are matched separately, so skus may hold pairs not in picks;
			// ReviewPicks checks the exact pair again.
			skus = repo.GetByQuery<v_sku_list>(a => skuIds.Contains(a.SKU_ID) && ownerIds.Contains(a.OWNER_ID),true);
			packIds = skus.Select(a => a.PACK_ID).Distinct().ToList();
			packDetails = repo.GetByQuery<pack_detail>(a => packIds.Contains(a.PACK_ID),true);
			
			//定义分组方法，并对分页处理
			var ret = picks.GroupBy(a => new
			{
				a.TO_LPN_ID,
				a.LOADING_SEQ,
				a.ROUTE,
				a.PICK_UDF2,
				a.PICK_UDF5,
				a.PICK_UDF6,
				a.PICK_UDF7
			}).ToDictionary(n => new
			{
				n.Key.TO_LPN_ID,
				n.Key.LOADING_SEQ,
				n.Key.ROUTE,
				n.Key.PICK_UDF2,
				n.Key.PICK_UDF5,
				n.Key.PICK_UDF6,
				n.Key.PICK_UDF7
			}, n => n.ToList()).Select(x=>
				{
					// Each group is one combination of label and routing fields. ReviewOrders has
					// one entry per pick line, so an order can repeat.
					return new {
						x.Key.TO_LPN_ID,
						x.Key.LOADING_SEQ,
						x.Key.ROUTE,
						x.Key.PICK_UDF2,
						x.Key.PICK_UDF5,
						x.Key.PICK_UDF6,
						x.Key.PICK_UDF7,
						ReviewOrders=x.Value.Select(a=>new
						{
							a.SHIPPING_ORDER_ID,a.SO_UDF4,a.SO_UDF5,a.SO_UDF6,a.SO_UDF7,a.OBSTRUCTOR,a.REVIEW_USER_CODE,a.REVIEW_USER_NAME
						}).ToList(),
						ReviewPicks=x.Value.Where(a => skus.Any(s => s.SKU_ID == a.SKU_ID && s.OWNER_ID == a.OWNER_ID)).Select(a => new{a.SHIPPING_ORDER_ID,a.SKU_ID, a.OWNER_ID, a.PRIORITY, a.LOC,a.ALLOC_TIME,a.B_FORWORD_TIME, a.PACK_QTY, a.PACK_ID, a.ORIGINAL_PACK_QTY, a.PICK_REF5, a.SKU_QTY,a.SN_SET,a.PICK_ID,a.PACK_UNIT }).ToList(),
					};
				}).ToList().Skip((Search.PageInfo.CurrentPage-1)*Search.PageInfo.PageSize).Take(Search.PageInfo.PageSize);
			// Paging runs in memory over the groups and CurrentPage starts at 1: page 2 with size
			// 20 skips 20 groups and returns groups 21 to 40.
			return ret.ToList();
		}

		/// <summary>
		/// 获取路线信息
		/// </summary>
		/// <param name="ids">订单id或者同行吗</param>
		/// <param name="type">route,;otherCode</param>
		/// <returns></returns>
		public List<string> GetReviewRouteInfo(List<string> ids,string type) {
			// type "route" returns ROUTE, and any other value returns SO_UDF5; blank values are
			// dropped and duplicates removed.
			return repo.GetQueryableByQuery<v_shipping_list>(a => ids.Contains(a.SHIPPING_ORDER_ID),false).Select(n => type=="route"? n.ROUTE:n.SO_UDF5).Distinct().Where(s=>!string.IsNullOrEmpty(s)).ToList();
		}

		/// <summary>
		/// 标签是否复核完成
		/// </summary>
		/// <param name="label"></param>
		/// <param name="pickIds"></param>
		/// <returns></returns>
		private bool LabelIsReviewComplete(string label,List<string> pickIds) {
			// True when no pick line bound to the label through TO_LPN_ID or PICK_UDF2, other than
			// the given pickIds, has a PICK_UDF5 other than "复核". Example: label L has P1 and P2,
			// pickIds is [P1] and P2 is "复核", so the result is true.
			return !repo.GetQueryableByQuery<v_shipping_pick_list>(a => !pickIds.Contains(a.PICK_ID) && (a.TO_LPN_ID == label || a.PICK_UDF2 == label)&&(a.PICK_UDF5!="复核")   ).Any();
		}

	}
}
