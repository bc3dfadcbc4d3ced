/*
 * Holds a set of inventory query options and merges collected where and sort fragments into one
 * where clause and one sort clause. The manager keeps two lists that Reset creates. GetWhere and
 * GetSort turn each entry into a string in list order and pass the strings to
 * RepositoryConditionUtil to join.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;

namespace SCM.WMS7.Service.Inv
{
    public class InvConditionOption
    {

        public bool? HAS_AVAILABLE_QTY_FIELD { get; set; }

        // 份批查询条件中生成的表名，一定要加入到查询中
        public bool? NEED_TABLE_NAME { get; set; }

        public string ROTATION_RULE_ID { get; set; }

        public string ALLOCATE_STRATEGY_ID { get; set; }

        public InvKey INV_KEY { get; set; }

        public LotAttributeDTO LOT { get; set; }

        public Dictionary<string, string> PROPERY_TABLE_NAME_MAP { get; set; }

        public Dictionary<string, List<string>> SPECIFY_PROP_TABLE_NAME_MAP { get; set; }

    }


    public class InvConditionManager
    {
        private IWmsWorkContext unity;

        private List<IRepoWhere> whereConditions;

        private List<IRepoSort> sortConditions;

        public InvConditionManager(IWmsWorkContext unity) 
        {
            this.unity = unity;
        }

        /// <summary>
        /// Replaces both lists with empty ones, discarding any conditions already collected.
        /// GetWhere and GetSort throw until this has run, because the constructor leaves both lists
        /// null.
        /// </summary>
        private void Reset()
        {
            whereConditions = new List<IRepoWhere>();
            sortConditions = new List<IRepoSort>();
        }


        /// <summary>
        /// 根据库存份批条件，返回一整个库存的查询
        /// </summary>
        public string GetWhere()
        {
            // Null here means Reset has not run. An empty list is accepted and passes no fragments
            // to the union.
            if (whereConditions == null)
            {
                throw new ArgumentNullException("whereConditions");
            }

            var wheres = new List<string>();
            // Fragments keep the order in which the conditions were added to the list.
            foreach (var repoWhere in whereConditions)
            {
                wheres.Add(repoWhere.GetWhere());
            }
            return RepositoryConditionUtil.UnionWhere(wheres);

        }

        /// <summary>
        /// 根据库存份批条件，返回一整个库存的排序
        /// </summary>
        public string GetSort()
        {
            // Same precondition as GetWhere: the list must have been created by Reset.
            if (sortConditions == null)
            {
                throw new ArgumentNullException("sortConditions");
            }

            var sorts = new List<string>();
            foreach (var repoSort in sortConditions)
            {
                sorts.Add(repoSort.GetSort());
            }
            return RepositoryConditionUtil.UnionSort(sorts);

        }


         
    }
}
