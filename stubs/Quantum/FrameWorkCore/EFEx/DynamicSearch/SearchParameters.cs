// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Text;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    /// <summary>
    /// A dynamic search: the conditions (QueryModel) and the paging and sort (PageInfo).
    /// The repositories turn it into a query (CrudRepositoryBase.GetByPage); GetSqlWhere writes
    /// the conditions as a SQL where clause for the hand-written queries.
    /// </summary>
    public class SearchParameters
    {
        private QueryModel queryModel = new QueryModel();
        private PageInfo pageInfo = new PageInfo();

        public SearchParameters()
        {
        }

        /// <summary>A search with the given conditions and no page limit.</summary>
        public SearchParameters(params ConditionItem[] items)
        {
            AddItems(items);
        }

        /// <summary>A search of the first page of pageSize rows with the given conditions.</summary>
        public SearchParameters(int pageSize, params ConditionItem[] items)
        {
            PageInfo.PageSize = pageSize;
            PageInfo.CurrentPage = 1;
            PageInfo.IsPaging = true;
            AddItems(items);
        }

        /// <summary>A search with the given conditions, paged or not.</summary>
        public SearchParameters(bool isPaging, params ConditionItem[] items)
        {
            PageInfo.IsPaging = isPaging;
            AddItems(items);
        }

        private void AddItems(IEnumerable<ConditionItem> items)
        {
            if (items == null) return;
            QueryModel.Items.AddRange(items.Where(i => i != null));
        }

        public QueryModel QueryModel
        {
            get { return queryModel ?? (queryModel = new QueryModel()); }
            set { queryModel = value; }
        }

        public PageInfo PageInfo
        {
            get { return pageInfo; }
            set { pageInfo = value; }
        }

        /// <summary>
        /// Gives each condition without a Prefix the alias (key) of the first type that has its
        /// field as a property, so that the SQL of a join names the right table (a.SKU_ID).
        /// Conditions on fields that no type has are left as they are.
        /// </summary>
        public SearchParameters FullSearchParameter(Dictionary<string, Type> aliasTypes)
        {
            if (aliasTypes == null || aliasTypes.Count == 0) return this;
            foreach (var item in QueryModel.Items)
            {
                if (item == null || !string.IsNullOrWhiteSpace(item.Prefix) || string.IsNullOrWhiteSpace(item.Field)) continue;
                foreach (var alias in aliasTypes)
                {
                    if (alias.Value == null) continue;
                    var prop = QueryableSearcher.FindProperty(alias.Value, item.Field);
                    if (prop != null)
                    {
                        item.Prefix = alias.Key;
                        break;
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// The conditions as a SQL where clause without the WHERE keyword; conditions of one
        /// OrGroup are joined with OR. Empty when there is no condition.
        /// </summary>
        public string GetSqlWhere()
        {
            return SqlWhereWriter.Write(QueryModel, false);
        }

        /// <summary>
        /// Like GetSqlWhere, but an OrGroup "A,B" belongs to the outer group A and, inside it,
        /// to the AND-group "A,B": (( .. AND .. ) OR ( .. )).
        /// </summary>
        public string GetSqlWhereEnhanceGroup()
        {
            return SqlWhereWriter.Write(QueryModel, true);
        }

        /// <summary>
        /// Adds an equal condition for every property of the model that has a value and is also a
        /// column of the model type itself; returns the conditions as SQL (" AND ..." unless
        /// addWithoutWhere).
        /// </summary>
        public string GetSqlWhereByModel<TModel>(TModel model, string prefix = "", bool addWithoutWhere = false)
        {
            return GetSqlWhereByModel<TModel, TModel>(model, prefix, addWithoutWhere);
        }

        /// <summary>
        /// Adds an equal condition (IN for a collection) for every property of the model that has
        /// a value and is a property of TEntity too; returns the added conditions as SQL, starting
        /// with " AND " unless addWithoutWhere.
        /// </summary>
        public string GetSqlWhereByModel<TModel, TEntity>(TModel model, string prefix = "", bool addWithoutWhere = false)
        {
            var added = new QueryModel();
            if (model != null)
            {
                var entityType = typeof(TEntity);
                foreach (var prop in model.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;
                    if (QueryableSearcher.FindProperty(entityType, prop.Name) == null) continue;
                    var value = prop.GetValue(model);
                    if (value == null) continue;
                    if (value is string s && s.Length == 0) continue;
                    bool isList = QueryableSearcher.IsListValue(value);
                    if (isList && !((IEnumerable)value).Cast<object>().Any()) continue;
                    var item = new ConditionItem(prop.Name, isList ? QueryMethod.In : QueryMethod.Equal, value)
                    {
                        Prefix = string.IsNullOrEmpty(prefix) ? null : prefix
                    };
                    added.Items.Add(item);
                }
            }
            QueryModel.Items.AddRange(added.Items);
            var sql = SqlWhereWriter.Write(added, false);
            if (sql.Length == 0) return string.Empty;
            return addWithoutWhere ? sql : " AND " + sql;
        }
    }
}
