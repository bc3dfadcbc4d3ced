/*
 * Shared base for the basic-data quick-search sources. A subclass names its code and name columns,
 * and the caller passes search text through Init before calling Search. SqlWhere wraps
 * BuildConditions, which creates two Contains conditions over those columns using the stored text,
 * and PageSize caps the row count. The constructor resolves the data repository once from the work
 * context, and every Search call on that instance reuses it.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public abstract class DataSourceRepositoryBase
    {
        protected IWmsWorkContext unity;

        protected CrudRepositoryBase repo;
        /// <summary>
        /// Stays null until Init runs, so Init must come before Search or both conditions carry a
        /// null Value.
        /// </summary>
        private string text = null!;

        protected DataSourceRepositoryBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        protected abstract string CodeField { get; }

        protected abstract string NameField { get; }

        public void Init(string text)
        {
            this.text = text;
        }

        public abstract List<QuickSearchBasicDataDTO> Search();


        protected int PageSize => 10;

        /// <summary>
        /// Creates a new QueryModel and condition list on every read, so each Search uses the text
        /// that is current at that moment.
        /// </summary>
        protected QueryModel SqlWhere => new QueryModel
        {
            Items = BuildConditions()
        };


        protected List<ConditionItem> BuildConditions()
        {
            var conditions = new List<ConditionItem>();
            BuildTextConditions(conditions);
            return conditions;
        }

        private void BuildTextConditions(List<ConditionItem> conditions)
        {
            // The code and name conditions test for the same text against different columns and
            // share the OrGroup value "text".
            conditions.Add(new ConditionItem
            {
                Field = CodeField,
                Method = QueryMethod.Contains,
                Value = text,
                OrGroup = "text"
            });
            conditions.Add(new ConditionItem
            {
                Field = NameField,
                Method = QueryMethod.Contains,
                Value = text,
                OrGroup = "text"
            });
        }
    }
}
