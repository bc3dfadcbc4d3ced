/*
 * Holds location ids resolved from one SQL text, with a subclass that remembers the result of each
 * SQL across Init calls, plus a cache for one sku_piece_loc_optimize_adj order. HasLocs tells "not
 * loaded yet" (null) apart from a loaded empty list. The order cache loads its header, details,
 * statuses, ABC analysis details, inventory moves and replenishment settings lazily. It keeps them
 * until a different id is registered or Refresh is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.Cache
{

    public class PutawayConfigureRuleLocData : IPutawayConfigureRuleLocData
    {
        private List<string> locIds;

        private string sql;
        protected string Sql => sql;

        /// <summary>
        /// 初始化仅仅由一个缓存类调用
        /// </summary>
        /// <param name="sql"></param>
        public virtual void Init(string sql)
        {
            this.sql = sql;
            // Clears the ids so HasLocs is false until SetLocIds runs for the new SQL.
            locIds = null;
        }
        public List<string> GetLocIds()
        {
            return locIds;
        }
        public bool HasLocs()
        {
            return locIds != null;
        }
        public virtual void SetLocIds(List<string> locIds)
        {
            this.locIds = locIds;
        }
    }

    /// <summary>
    /// 缓存查询到的SQL语句的结果
    /// </summary>
    public class CachePutawayConfigureRuleLocData : PutawayConfigureRuleLocData
    {
        /// <summary>
        /// 储存查询得到的sql语句
        /// </summary>
        private Dictionary<string, List<string>> sqlLocs;

        public CachePutawayConfigureRuleLocData() : base()
        {
            // The dictionary is never cleared, so it grows with each distinct SQL text this
            // instance sees.
            sqlLocs = new Dictionary<string, List<string>>();
        }
        public override void Init(string sql)
        {
            base.Init(sql);
            // For an SQL text seen before, the stored ids are restored at once, so HasLocs becomes
            // true without running the query.
            if (sqlLocs.ContainsKey(sql))
            {
                SetLocIds(sqlLocs[sql]);
            }
        }

        public override void SetLocIds(List<string> locIds)
        {
            base.SetLocIds(locIds);
            // The first result stored for an SQL text is kept. A later SetLocIds for the same text
            // changes only the current ids.
            if (sqlLocs.ContainsKey(Sql))
            {
                return;
            }
            // SQL texts longer than 1000 characters are never stored, so each Init with them
            // starts with no ids.
            if (Sql.Length > 1000)
            {
                //预期储存过多，需要减少或是更换其他实现方案
                return;
            }
            sqlLocs.Add(Sql, locIds);
        }
    }

    public class SkuPieceLocOptimizeAdjRelatedData : ISkuPieceLocOptimizeAdjRelatedData
    {
        protected string orderId;
        protected CrudRepositoryBase repo;
        protected sku_piece_loc_optimize_adj order;
        protected List<sku_piece_loc_optimize_adj_det> details;
        protected List<sku_piece_loc_optimize_adj_sts> status;
        protected List<abc_analysis_detail> analysisDetails;
        protected List<inv_move_detail> invMoveDetails;
        protected List<inv_move> invMoves;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        protected List<replenishment_setting_adj> replenishmentSettings;
        public SkuPieceLocOptimizeAdjRelatedData(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        #region 基础信息
        /// <summary>
        /// 处理单号
        /// </summary>
        public string OrderId => orderId;
        /// <summary>
        /// 数据是否有具体的处理单
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(orderId);
        #endregion

        /// <summary>
        /// 指定处理单
        /// </summary>
        /// <param name="orderId"></param>
        public void Register(string orderId)
        {
            // A null or empty id, or a different id, clears every cached list. The same id keeps
            // them all.
            if (string.IsNullOrEmpty(orderId) || orderId != this.orderId)
            {
                order = null;
                details = null;
                status = null;
                analysisDetails = null;
                invMoveDetails = null;
                invMoves = null;
                replenishmentSettings = null;
            }

            this.orderId = orderId;
        }

        /// <summary>
        /// Drops what is cached for the order and registers it again, so the next reads go to the
        /// database.
        /// </summary>
        public void Refresh(string orderId)
        {
            // Registering null first forces the clear even when the id is unchanged, which
            // Register(orderId) alone would skip.
            Register(null);
            Register(orderId);
        }
        /// <summary>
        /// 获取处理单
        /// </summary>
        /// <returns></returns>
        public sku_piece_loc_optimize_adj GetOrder()
        {
            if (order != null)
            {
                return order;
            }
            if (IsRegistered)
            {
                order = repo.GetByID<sku_piece_loc_optimize_adj>(orderId);
            }
            return order;
        }
        /// <summary>
        /// 获取处理单详情
        /// </summary>
        /// <returns></returns>
        public List<sku_piece_loc_optimize_adj_det> GetDetails()
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {
                details = repo.GetByQuery<sku_piece_loc_optimize_adj_det>(a => a.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID == orderId);
            }
            // Returns null when no id is registered.
            return details;
        }
        /// <summary>
        /// 获取状态
        /// </summary>
        /// <param name="stepCode">状态</param>
        /// <returns></returns>
        public sku_piece_loc_optimize_adj_sts GetStatus(int stepCode)
        {
            var status = GetStatus();
            if (status.IsEmpty())
            {
                return null;
            }
            return status.FirstOrDefault(n => n.STATUS == stepCode);
        }
        /// <summary>
        /// 获取所有状态
        /// </summary>
        /// <returns></returns>
        public List<sku_piece_loc_optimize_adj_sts> GetStatus()
        {
            if (status != null)
            {
                return status;
            }
            if (IsRegistered)
            {
                // No ordering is applied, so GetStatus(int) returns the first matching row in the
                // order the query returns them.
                status = repo.GetByQuery<sku_piece_loc_optimize_adj_sts>
                    (a => a.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID == orderId);
            }
            return status;
        }

        public List<inv_move_detail> GetInvMoveDetails(Expression<System.Func<inv_move_detail, bool>> invMoveDetailsFilter)
        {
            // Once cached, the list is returned whatever filter a later call passes, until the
            // order is registered again.
            if (invMoveDetails != null)
            {
                return invMoveDetails;
            }
            if (IsRegistered)
            {
                if (invMoveDetailsFilter == null)
                {
                    // A null filter returns an empty list without caching it, so a later call with
                    // a filter still queries.
                    return new List<inv_move_detail>();
                }
                invMoveDetails = repo.GetByQuery<inv_move_detail>(invMoveDetailsFilter);

            }
            return invMoveDetails ?? (new List<inv_move_detail>());
        }
        public List<inv_move> GetInvMoves(Expression<System.Func<inv_move, bool>> invMovesFilter)
        {
            if (invMoves != null)
            {
                return invMoves;
            }
            if (IsRegistered)
            {
                // Moves are always limited to those whose EXTERNAL_MOVE_ID equals the order id.
                // The filter only narrows them further and is applied once, when the list is first
                // loaded.
                var queryResult = repo.GetQueryableByQuery<inv_move>(a => a.EXTERNAL_MOVE_ID == orderId, false);
                if (invMovesFilter != null)
                {
                    queryResult = queryResult.Where(invMovesFilter);
                }
                invMoves = queryResult.ToList();
            }
            // Returns null when no id is registered.
            return invMoves;
        }

        public List<abc_analysis_detail> GetAnalysisDetails(bool isAddRangeCacheData = false)
        {
            // Rows are matched on ABC_ANALYSIS_ID equal to the registered order id.
            if (analysisDetails == null && IsRegistered)
            {
                analysisDetails = repo.GetByQuery<abc_analysis_detail>(a => a.ABC_ANALYSIS_ID == orderId);
            }
            var result = analysisDetails ?? new List<abc_analysis_detail>();
            // The combined list is a new list, so the cached analysisDetails stays as loaded from
            // the database and the pending rows are read again on each call with the flag.
            if (isAddRangeCacheData && IsRegistered && unitOfWorkWrap != null)
            {
                // Rows queued for insert in the unit of work are not in the database yet.
                result = result.Concat(unitOfWorkWrap.GetByQuery<abc_analysis_detail>(a => a.ABC_ANALYSIS_ID == orderId, result)).ToList();
            }
            return result;
        }

        public List<replenishment_setting_adj> GetReplenishmentSettings()
        {
            if (replenishmentSettings != null)
            {
                return replenishmentSettings;
            }
            if (IsRegistered)
            {
                replenishmentSettings = repo.GetByQuery<replenishment_setting_adj>(
                    a => a.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID == orderId);
            }
            // Returns null when no id is registered.
            return replenishmentSettings;
        }
    }
}
