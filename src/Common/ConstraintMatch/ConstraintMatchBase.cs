/*
 * Builds one query filter from a constraint's details, then tests each item by turning it into a
 * DTO through the subclass's BuildDTO and running that filter over a one-element queryable.
 * SetDetails must run before IsMatch or Match, because the filter is only built there.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    public abstract class ConstraintMatchBase<TDTO> : IConstraintMatch
        where TDTO : class
    {
        QueryModel filters;

        public void SetDetails(List<constraints_detail> details)
        {
            filters = details.ToRuleSetValue(false).ToSearchQuery();
        }

        protected abstract TDTO BuildDTO<T>(T data) where T : class;

        public bool IsMatch<T>(T data)
            where T : class
        {
            return new List<TDTO>(1) { BuildDTO(data) }.AsQueryable().Where(filters,"")
                .Any();
        }

        /// <summary>
        /// Keeps the input order and calls IsMatch once per item, so each item is mapped to a DTO
        /// on its own.
        /// </summary>
        public List<T> Match<T>(List<T> data) where T : class
        {
            List<T> result = new List<T>();
            foreach (var temp in data)
            {
                if (IsMatch(temp))
                {
                    result.Add(temp);
                }
            }
            return result;
        }
    }
}
