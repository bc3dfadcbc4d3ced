/*
 * Bulk-loads optimize-adjustment headers, details and statuses for a set of ids into the caller's
 * lists. It indexes each kind by adjustment id in private dictionaries, and each call replaces the
 * earlier index for every list it is given.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.RelatedData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
	public class CacheSkuPieceLocOptimizeAdjRelatedData : SkuPieceLocOptimizeAdjRelatedData
	{
		private Dictionary<string, sku_piece_loc_optimize_adj> allOrders = null;
		private Dictionary<string, List<sku_piece_loc_optimize_adj_det>> allDetails = null;
		private Dictionary<string, List<sku_piece_loc_optimize_adj_sts>> allStatus = null;

		public CacheSkuPieceLocOptimizeAdjRelatedData(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo) : base(unitOfWorkWrap, repo)
		{
		}

		public void Fill(List<string> ids
			, List<sku_piece_loc_optimize_adj> orders = null
			, List<sku_piece_loc_optimize_adj_det> details = null
			, List<sku_piece_loc_optimize_adj_sts> status = null
			)
		{
			// With no ids, nothing is queried and the caller's lists stay as they were.
			if (ids.IsEmpty()) return;

			if (orders != null)
			{
				var query = repo.GetQueryableByQuery<sku_piece_loc_optimize_adj>(n => ids.Contains(n.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID));
				orders.AddRange(query.ToList());
				// ToDictionary throws on a repeated key, so the list, including rows the caller
				// added before the call, must hold each adjustment id once.
				allOrders = orders.ToDictionary(t => t.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID, v => { return v; });
			}

			if (details != null)
			{
				var query = repo.GetQueryableByQuery<sku_piece_loc_optimize_adj_det>(n => ids.Contains(n.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID));
				details.AddRange(query.ToList());
				// Details and statuses can have many rows per adjustment, so they are grouped into
				// lists instead of keyed one to one.
				allDetails = details.GroupBy(n => n.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID).ToDictionary(n => n.Key, n => n.ToList());
			}

			if (status != null)
			{
				var query = repo.GetQueryableByQuery<sku_piece_loc_optimize_adj_sts>(n => ids.Contains(n.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID));
				status.AddRange(query.ToList());
				allStatus = status.GroupBy(n => n.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID).ToDictionary(n => n.Key, n => n.ToList());
			}
		}
	}
}
