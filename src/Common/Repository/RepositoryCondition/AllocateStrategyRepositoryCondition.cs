/*
 * Turns a stored allocation strategy into raw WHERE and ORDER BY text. SetRuleId looks up an
 * active allocate_strategy row by id and copies its CONDITION_SQL and ORDER_BY into two fields,
 * and GetWhere and GetSort return them unchanged. Callers should call SetRuleId before reading
 * either getter.
 */
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public class AllocateStrategyRepositoryCondition : IRepoWhere, IRepoSort
    {
        CrudRepositoryBase repo;

        string where;
        string orderBy;

        public AllocateStrategyRepositoryCondition(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void SetRuleId(string allocateStrategyId)
        {
            // Clearing first means an empty id, or an unknown or inactive strategy, leaves both
            // getters returning null rather than the previous strategy's text.
            Reset();

            if (string.IsNullOrEmpty(allocateStrategyId))
            {
                return;
            }

            var allocateStrategy = repo.Get<allocate_strategy>(f => f.ALLOCATE_STRATEGY_ID == allocateStrategyId && f.IS_ACTIVE == "Y", false);
            if (allocateStrategy == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(allocateStrategy.ORDER_BY))
            {
                orderBy = allocateStrategy.ORDER_BY;
                // The @ALLOCATEDQTY placeholder becomes the literal 0, so "@ALLOCATEDQTY DESC,
                // LOT" turns into "0 DESC, LOT".
                if (orderBy.Contains("@ALLOCATEDQTY"))
                {
                    orderBy = orderBy.Replace("@ALLOCATEDQTY", "0");
                }
            }

            if (!string.IsNullOrEmpty(allocateStrategy.CONDITION_SQL))
            {
                where = allocateStrategy.CONDITION_SQL;
            }
        }

        private void Reset()
        {
            where = null;
            orderBy = null;
        }

        public string GetWhere()
        {
            return where;
        }

        public string GetSort()
        {
            return orderBy;
        }
    }
}
